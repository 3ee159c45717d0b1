/*
 * Plain data holder for a license: a serial plus flags for designer-only, network and trial use,
 * all settable after construction.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEImport.Settings
{
    public class AbbyyLicense
    {
        public string? Serial { get; set; }
        public bool IsDesignerOnly { get; set; }
        public bool IsNetwork { get; set; }
        public bool IsTrial { get; set; }
        public AbbyyLicense() { }
        /// <summary>
        /// Leaves IsNetwork and IsTrial false.
        /// </summary>
        public AbbyyLicense(string serial, bool isDesignerOnly)
        {
            Serial = serial;
            IsDesignerOnly = isDesignerOnly;
        }
    }
}
