// Part of the CEActClassification stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;
using CECommon.Structures;

namespace CEActClassification.Settings
{
    /// <summary>
    /// A classification step: the document types it can assign.
    /// </summary>
    public class ClassificationSettings : SettingsProfile
    {
        public List<DocumentType> DocumentTypes { get; set; } = new List<DocumentType>();
    }
}
