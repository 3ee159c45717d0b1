// Part of the CEActStuf stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActStuf.Settings
{
    public class StufExportSettings : SettingsProfile
    {
    }
}
