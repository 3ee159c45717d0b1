// Part of the CEActExtInfoExport stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActExtInfoExport.Settings
{
    public class ExtInfoExportSettings : SettingsProfile
    {
    }
}
