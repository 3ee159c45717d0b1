// Part of the CEActZoneRemoval stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CEActRecognition.Settings;
using CECommon;

namespace CEActZoneRemoval.Settings
{
    public class ZoneRemovalSettings : SettingsProfile
    {
    }

    /// <summary>
    /// The locators that find the zones to remove; their recognition profiles are looked up by id.
    /// </summary>
    public static class ZoneLocator
    {
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    public static class ZoneLocatorBarcodeField
    {
        public static event Func<Guid, BaseRecognitionSettings> GetBarcodeZoneSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    public static class ZoneLocatorOmrField
    {
        public static event Func<Guid, BaseRecognitionSettings> GetOmrSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    public static class ZoneLocatorRegField
    {
        public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }
}
