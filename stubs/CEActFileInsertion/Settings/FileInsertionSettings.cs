// Part of the CEActFileInsertion stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActFileInsertion.Settings
{
    public class FileInsertionSettings : SettingsProfile
    {
    }
}
