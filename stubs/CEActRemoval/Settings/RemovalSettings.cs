// Part of the CEActRemoval stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActRemoval.Settings
{
    public class RemovalSettings : SettingsProfile
    {
    }
}
