// Part of the CEActZoneSelection stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CEActExtInfoExport.Settings;
using CECommon;

namespace CEActZoneSelection.Settings
{
    /// <summary>
    /// A zone selection step; BWListsPath is the folder of its white- and blacklist files.
    /// </summary>
    public class ZoneSelectionSettings : SettingsProfile
    {
        public static event Func<Guid, ExtInfoExportSettings> GetXlsExportSettings;

        public string BWListsPath { get; set; }
    }
}
