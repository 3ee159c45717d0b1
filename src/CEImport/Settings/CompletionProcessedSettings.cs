using CECommon.Structures;

namespace CEImport.Settings;

/// <summary>
/// Completion settings of a workflow's "processed" end (list CompletionProcessedSettingsProfiles):
/// what happens to the source once a batch was processed.
/// </summary>
[Serializable]
public class CompletionProcessedSettings : CompletionSettings
{
}
