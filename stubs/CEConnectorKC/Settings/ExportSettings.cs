// Part of the CEConnectorKC stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEConnectorKC.Settings
{
    /// <summary>
    /// An export to Kofax Capture; its credentials are a profile of their own, looked up by id.
    /// </summary>
    public class ExportSettings : SettingsProfile
    {
        public static event Func<Guid, AuthenticationSettings> GetKcAuthentication;
    }

    public class AuthenticationSettings : SettingsProfile
    {
    }
}
