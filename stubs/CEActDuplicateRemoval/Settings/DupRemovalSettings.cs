// Part of the CEActDuplicateRemoval stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActDuplicateRemoval.Settings
{
    public class DupRemovalSettings : SettingsProfile
    {
    }
}
