// Part of the CEActRecognition stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActRecognition.Settings
{
    public class CleanupSettings : SettingsProfile
    {
    }

    public class CleanupAdvancedSettings : SettingsProfile
    {
    }

    /// <summary>
    /// The searchable-PDF output: which kind and, for text layers, which OCR profile.
    /// </summary>
    public class PdfExportSettings : SettingsProfile
    {
        public PdfExportTypes PdfExportType { get; set; }
        public PdfExportTypeSettings PdfExportTypeSettings { get; set; } = new PdfExportTypeSettings();
    }

    public class PdfExportTypeSettings
    {
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public Guid OcrSettingsId { get; set; }
    }

    public static class TypeSettings
    {
        public static event Func<Guid, CleanupSettings> GetImageCleanupSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }
}
