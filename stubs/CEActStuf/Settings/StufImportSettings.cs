// Part of the CEActStuf stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActStuf.Settings.Import
{
    public class StufImportSettings : SettingsProfile
    {
    }
}
