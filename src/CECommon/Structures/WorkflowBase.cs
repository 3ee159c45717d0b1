using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>
/// A workflow: the chain of activity containers a matched batch runs through, with its tags and
/// result paths.
/// </summary>
[Serializable]
public abstract class WorkflowBase : SettingsProfile, IWorkflow
{
    private static readonly List<ActivityTypes> externalActivities = new() { ActivityTypes.PartialValidation, ActivityTypes.Validation, ActivityTypes.Classification };

    public abstract List<IActivityContainer> Activities { get; set; }
    public abstract List<IActivityContainer> IndependantActivities { get; }
    public abstract List<DocumentType> DocumentTypesInFlow { get; }
    public abstract Guid CriticalActivityId { get; set; }
    public abstract bool OptimizeWorkingFolder { get; set; }
    public abstract bool StoreBatchStates { get; set; }
    public abstract bool IgnoreRuleBatchStateOnError { get; set; }
    public abstract bool IgnoreErrorDocuments { get; set; }
    public abstract bool StoreExtInfo { get; set; }
    public abstract string MailFolderProcessingPath { get; set; }
    public abstract string ProcessResultPath { get; set; }
    public abstract string ProcessTag1 { get; set; }
    public abstract string ProcessTag2 { get; set; }
    public abstract string ProcessTag3 { get; set; }
    public abstract string ProcessTag4 { get; set; }
    public abstract string ProcessTag5 { get; set; }
    public abstract string ProcessTagDescription { get; set; }

    /// <summary>Activity types whose step may suspend the batch until a user has worked on it.</summary>
    public List<ActivityTypes> ExternalActivities => externalActivities;

    public abstract T GetActivityByType<T>();

    public abstract IActivityContainer GetFirstActivityContainerByType(ActivityTypes type);

    public abstract bool HasEndPointActivity(IActivityContainer src, IActivityContainer target);

    public abstract void UpdateActivityAssignedDocTypes();
}
