// Part of the CEActMip stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActMip.Settings
{
    public class MipSettings : SettingsProfile
    {
    }
}
