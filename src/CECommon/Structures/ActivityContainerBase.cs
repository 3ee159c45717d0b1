/*
 * Describes one step of a flow and writes it to and reads it from an XML element by hand rather
 * than through XmlSerializer. SaveToXml writes each scalar as a child element holding its ToString
 * text, then the document type ids, the end points and, when present, the condition and stored
 * profiles nested whole. LoadFromXml reads the same names back through SettingsLoader. StoreItems
 * and UnStoreItems bracket a copy and paste: the first attaches the settings profile so it is
 * saved inside the step's element, and the second drops it again.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using CECommon.Interfaces;
using Newtonsoft.Json;

namespace CECommon.Structures;

/// <summary>
/// A step of a workflow or rules flow: the activity type (or plugin), the id of its settings
/// profile, the document types it works on and the end points that lead to the next steps.
/// Saved as an "Activity" element.
/// </summary>
[Serializable]
public abstract class ActivityContainerBase : IActivityContainer
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public ActivityTypes ActivityType { get; set; }
    public Guid ActivitySettingsId { get; set; }
    public Guid ActivityPluginId { get; set; }
    /// <summary>
    /// Read back only into an instance that already exists; when this is null at load time, a saved
    /// condition element is skipped.
    /// </summary>
    public SettingsProfile ActivityConditionSettings { get; set; }
    public List<Guid> AssignedDocumentTypeIds { get; set; } = new();
    public bool IsEnableAssignedDocumentTypes { get; set; }

    /// <summary>An empty batch is reported instead of being handed to the activity.</summary>
    [DefaultValue(true)]
    public bool IsRequireDocsForProcess { get; set; } = true;

    /// <summary>An empty batch is an error (only with IsRequireDocsForProcess).</summary>
    public bool PreventNoDocs { get; set; }

    public bool StoreInStatistics { get; set; }
    public bool StoreBatchState { get; set; }
    public List<WorkflowEndPoint> EndPoints { get; set; } = new();

    /// <summary>A copy of the settings profile kept with the step while it is copied and pasted.</summary>
    public SettingsProfile StoredActivitySettings { get; set; }

    /// <summary>
    /// Only ActivitySettingsId is saved. The profile itself is written only while StoreItems has
    /// set StoredActivitySettings.
    /// </summary>
    public abstract SettingsProfile ActivitySettings { get; }

    /// <summary>
    /// Left out of XmlSerializer and Json.NET output; SaveToXml keeps just ActivityPluginId.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public abstract IActivityPlugin ActivityPlugin { get; set; }

    public string SettingsName => ActivitySettings?.Name;

    public Type SettingsType => ActivitySettings?.GetType();

    /// <summary>The end point of a step that has only one way on.</summary>
    public WorkflowEndPoint SingleEndPoint => EndPoints.FirstOrDefault();

    /// <summary>The end point that leads to the activity a condition chose.</summary>
    public WorkflowEndPoint RouteEndPoint(Guid targetId)
    {
        // With several end points to the same target the first one is used, and with none at all
        // this throws.
        return EndPoints.FirstOrDefault(p => p.TargetId == targetId)
            ?? throw new Exception($"Activity '{Name}' has no end point to activity {targetId}");
    }

    public abstract void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId);

    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
        return new List<ValidateResult>();
    }

    public void StoreItems()
    {
        // Takes what ActivitySettings returns at this moment, and SaveToXml then nests it under a
        // StoredActivitySettings element.
        StoredActivitySettings = ActivitySettings;
        StoredActivitySettings?.StoreItems();
        ActivityConditionSettings?.StoreItems();
    }

    public void UnStoreItems()
    {
        // The stored profile is told to unstore before the reference is dropped, since it cannot
        // be reached afterwards.
        StoredActivitySettings?.UnStoreItems();
        StoredActivitySettings = null;
        ActivityConditionSettings?.UnStoreItems();
    }

    public abstract void UpdateFromStored(RulePasteLogic logic);

    public XmlElement SaveToXml(XmlDocument xml)
    {
        var xn = xml.CreateElement("Activity");
        Add(xml, xn, "Id", Id);
        Add(xml, xn, "Name", Name);
        Add(xml, xn, "Description", Description);
        Add(xml, xn, "ActivityType", ActivityType);
        Add(xml, xn, "ActivitySettingsId", ActivitySettingsId);
        Add(xml, xn, "ActivityPluginId", ActivityPluginId);
        Add(xml, xn, "IsEnableAssignedDocumentTypes", IsEnableAssignedDocumentTypes);
        Add(xml, xn, "IsRequireDocsForProcess", IsRequireDocsForProcess);
        Add(xml, xn, "PreventNoDocs", PreventNoDocs);
        Add(xml, xn, "StoreInStatistics", StoreInStatistics);
        Add(xml, xn, "StoreBatchState", StoreBatchState);

        // Add with a null value makes an empty element that serves as the list container. A null
        // Description is likewise written empty and loads back as "".
        var xnList = Add(xml, xn, "AssignedDocumentTypeIds", null);
        foreach (var id in AssignedDocumentTypeIds)
        {
            Add(xml, xnList, "Id", id);
        }

        xnList = Add(xml, xn, "EndPoints", null);
        foreach (var endPoint in EndPoints)
        {
            // Only TargetId is kept for each end point.
            Add(xml, Add(xml, xnList, "EndPoint", null), "TargetId", endPoint.TargetId);
        }

        if (ActivityConditionSettings != null)
        {
            Add(xml, xn, "ActivityConditionSettings", null).AppendChild(ActivityConditionSettings.SaveToXml(xml));
        }
        if (StoredActivitySettings != null)
        {
            Add(xml, xn, "StoredActivitySettings", null).AppendChild(StoredActivitySettings.SaveToXml(xml));
        }
        return xn;
    }

    public IActivityContainer LoadFromXml(XmlNode xnMain, bool optional)
    {
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        Description = SettingsLoader.LoadString(xnMain, "Description", true);
        // Required whatever optional says. The text is the enum member name written by ToString,
        // so renaming a member stops saved steps from loading.
        ActivityType = Enum.Parse<ActivityTypes>(SettingsLoader.LoadString(xnMain, "ActivityType", false));
        ActivitySettingsId = SettingsLoader.LoadGuid(xnMain, "ActivitySettingsId", optional);
        ActivityPluginId = SettingsLoader.LoadGuid(xnMain, "ActivityPluginId", true);
        IsEnableAssignedDocumentTypes = SettingsLoader.LoadBoolean(xnMain, "IsEnableAssignedDocumentTypes", optional);
        // A missing element means true, matching DefaultValue(true), while a present but empty
        // element reads as false.
        IsRequireDocsForProcess = xnMain.SelectSingleNode("IsRequireDocsForProcess") == null || SettingsLoader.LoadBoolean(xnMain, "IsRequireDocsForProcess", true);
        PreventNoDocs = SettingsLoader.LoadBoolean(xnMain, "PreventNoDocs", optional);
        StoreInStatistics = SettingsLoader.LoadBoolean(xnMain, "StoreInStatistics", optional);
        StoreBatchState = SettingsLoader.LoadBoolean(xnMain, "StoreBatchState", optional);

        // Each Id goes through Guid.Parse, so an empty or malformed id throws even when optional
        // is set.
        AssignedDocumentTypeIds = xnMain.SelectNodes("AssignedDocumentTypeIds/Id").Cast<XmlNode>().Select(p => Guid.Parse(p.InnerText)).ToList();
        EndPoints = xnMain.SelectNodes("EndPoints/EndPoint").Cast<XmlNode>()
            .Select(p => new WorkflowEndPoint { TargetId = SettingsLoader.LoadGuid(p, "TargetId", optional) }).ToList();

        var xnCondition = xnMain.SelectSingleNode("ActivityConditionSettings")?.FirstChild;
        if (xnCondition != null && ActivityConditionSettings != null)
        {
            ActivityConditionSettings.LoadFromXml(xnCondition, optional);
        }
        var xnStored = xnMain.SelectSingleNode("StoredActivitySettings")?.FirstChild;
        if (xnStored != null)
        {
            // The type comes from the attribute SaveBaseToXml wrote. Type.GetType throws when it
            // cannot be resolved, and Activator needs a public parameterless constructor.
            var type = Type.GetType(xnStored.Attributes["AssemblyQualifiedName"].Value, true);
            StoredActivitySettings = (SettingsProfile)((SettingsProfile)Activator.CreateInstance(type)).LoadFromXml(xnStored, optional);
        }
        return this;
    }

    /// <summary>
    /// Writes value.ToString(), so a Guid comes out as 32 hex digits with hyphens, a bool as "True"
    /// or "False" and an enum as its member name, all forms the loaders parse back.
    /// </summary>
    private static XmlElement Add(XmlDocument xml, XmlElement parent, string name, object value)
    {
        var xe = xml.CreateElement(name);
        if (value != null)
        {
            xe.InnerText = value.ToString();
        }
        parent.AppendChild(xe);
        return xe;
    }
}

/// <summary>A link from a step to the step that follows it.</summary>
[Serializable]
public class WorkflowEndPoint
{
    public Guid TargetId { get; set; }
}

/// <summary>
/// Holds an error raised while a batch was processed and the step it was raised in.
/// </summary>
public class ProcessException
{
    public ProcessException()
    {
    }

    /// <summary>
    /// FieldPopulator's {CEErrorMessage} text skips entries without an exception, and it puts
    /// Activity.Name before Exception.Message when the name is not blank.
    /// </summary>
    public ProcessException(IActivityContainer activity, Exception exception)
    {
        Activity = activity;
        Exception = exception;
    }

    public IActivityContainer Activity { get; set; }

    public Exception Exception { get; set; }
}
