using CECommon;

namespace CEActMerge.Settings
{
    public enum MergeTypes
    {
        /// <summary>All PDF files of a document become one PDF file.</summary>
        SingleFilePdf
    }

    public class MergeSettings : SettingsProfile
    {
        public MergeTypes MergeType { get; set; }
    }
}
