// Part of the CEActSort stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActSort.Settings
{
    public class SortSettings : SettingsProfile
    {
    }
}
