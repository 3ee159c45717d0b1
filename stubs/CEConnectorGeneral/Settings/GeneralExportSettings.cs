// Part of the CEConnectorGeneral stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEConnectorGeneral.Settings
{
    public class GeneralExportSettings : SettingsProfile
    {
    }
}
