// Part of the CEActBatchSplitting stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActBatchSplitting.Settings
{
    public class BatchSplittingSettings : SettingsProfile
    {
    }
}
