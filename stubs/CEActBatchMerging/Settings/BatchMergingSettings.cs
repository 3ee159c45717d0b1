// Part of the CEActBatchMerging stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActBatchMerging.Settings
{
    public class BatchMergingSettings : SettingsProfile
    {
    }
}
