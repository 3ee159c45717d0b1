// Part of the CEActPackaging stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActPackaging.Settings
{
    public class PackageSettings : SettingsProfile
    {
    }
}
