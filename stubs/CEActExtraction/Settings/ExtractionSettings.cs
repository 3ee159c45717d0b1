// Part of the CEActExtraction stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// An extraction step: the fields it fills, each found by a locator.
    /// </summary>
    public class ExtractionSettings : SettingsProfile, IExtractionSettings
    {
        public static event Func<Guid, IExtractionSettings> GetExtractionSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public List<ExtractionField> ExtractionFields { get; set; } = new List<ExtractionField>();
    }

    public class ExtractionField
    {
        public Guid LocatorId { get; set; }
    }

    public static class ExtractionResult
    {
        /// <summary>Stored in a trained zone to say the field must not be extracted on that template.</summary>
        public const string PreventExtractionString = "<PreventExtraction>";
    }

    /// <summary>
    /// The locators of the loaded configuration (a locator is a profile that finds a field's value).
    /// </summary>
    public static class LocatorsCollection
    {
        public static List<SettingsProfile> AllItems { get; } = new List<SettingsProfile>();
        public static List<SettingsProfile> BarcodeLocators { get; } = new List<SettingsProfile>();
    }
}
