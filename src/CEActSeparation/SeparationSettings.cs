using CECommon;

namespace CEActSeparation
{
    public enum SeparationTypes
    {
        /// <summary>Every page becomes a file of its own.</summary>
        InsertFile
    }

    /// <summary>
    /// How a separation step splits PDF files. With IsSplitMediaOnly a document keeps its place and
    /// gets the page files as its media; otherwise every page becomes a document below it.
    /// </summary>
    public class SeparationSettings : SettingsProfile
    {
        public SeparationTypes SeparationType { get; set; }
        public bool IsSplitMediaOnly { get; set; }
    }
}
