using System.Xml;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface IValidate
    {
        List<ValidateResult> Validate(List<Guid> parentIds);
    }

    public interface IMigrate
    {
        void Migrate(ConfigMigration migration);
    }

    /// <summary>An item of the settings file that is saved, loaded, validated and migrated.</summary>
    public interface ISettingsObject : IValidate, IMigrate
    {
        Guid Id { get; set; }
        string Name { get; set; }
        Guid ProjectId { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }

    public interface IAccountGroup : ISettingsObject { }

    public interface IRuleSettings { }

    public interface IRulesflow
    {
        List<IActivityContainer> Activities { get; set; }
        Applications Application { get; set; }
        T GetActivityByType<T>() where T : SettingsProfile;
        IActivityContainer GetFirstActivityContainerByType(ActivityTypes type);
        XmlElement SaveToXml(XmlDocument xml);
        IRulesflow LoadFromXml(XmlNode xnMain, bool optional);
        List<ValidateResult> Validate();
        bool HasProfileId(Guid id);
    }

    public interface IApiImportFieldsContainer
    {
        List<ApiImportField> ApiImportFields { get; set; }
    }

    /// <summary>Marker of a rule pattern (loaded from the rule's XML).</summary>
    public interface IPattern { }

    /// <summary>Marker of the settings of a plugin activity.</summary>
    public interface IActivityPluginSettings { }

    /// <summary>Marker of extraction settings handed to locators.</summary>
    public interface IExtractionSettings { }

    /// <summary>The service side that activity helpers report to.</summary>
    public interface IMessageSender { }

    /// <summary>One step of the work on a batch.</summary>
    public interface IActivity
    {
        void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);
    }

    /// <summary>An activity delivered by a plugin assembly (plugins folder, MEF export).</summary>
    public interface IActivityPlugin
    {
        Guid PluginId { get; }
        IActivity GenerateActivity();
    }

    /// <summary>Fills field placeholders of a path or text from the batch.</summary>
    public interface IFieldPopulator
    {
        string ConvertPath(string value, IDocumentProcess docProcess);
        string ConvertText(string value, IDocumentProcess docProcess);
    }

    /// <summary>A step of a workflow or rules flow.</summary>
    public interface IActivityContainer
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        ActivityTypes ActivityType { get; }
        SettingsProfile ActivitySettings { get; }
        Guid ActivitySettingsId { get; set; }
        string SettingsName { get; }
        Type SettingsType { get; }
        SettingsProfile ActivityConditionSettings { get; }
        List<Guid> AssignedDocumentTypeIds { get; }
        bool IsEnableAssignedDocumentTypes { get; set; }
        List<WorkflowEndPoint> EndPoints { get; }
        WorkflowEndPoint SingleEndPoint { get; }
        bool StoreBatchState { get; }
        WorkflowEndPoint RouteEndPoint(Guid targetId);
        void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId);
        void StoreItems();
        void UnStoreItems();
        void UpdateFromStored(RulePasteLogic logic);
    }

    /// <summary>A workflow as activities and the rule matching step see it.</summary>
    public interface IWorkflow
    {
        string Name { get; }
        List<IActivityContainer> Activities { get; }
        string ProcessTag1 { get; }
        string ProcessTag2 { get; }
        string ProcessTag3 { get; }
        string ProcessTag4 { get; }
        string ProcessTag5 { get; }
        string ProcessTagDescription { get; }
    }

    /// <summary>A batch as the activity assemblies see it (implemented by CEImport.BaseDocumentProcess).</summary>
    public interface IDocumentProcess
    {
        List<WorkflowDocument> AllExportDocuments { get; }
        List<WorkflowDocument> AllExportDocumentsError { get; }
        List<WorkflowDocument> CurrentExportDocuments { get; }
        List<DocumentType> CurrentDocumentTypes { get; }
        List<DocumentType> CurrentAssignedDocumentTypes { get; set; }
        IWorkflow ISelectedWorkflow { get; }
        Guid PartialValidationActivityId { get; }
        FinalizeLogic? OverrideFinalizationLogic { get; }
        string OverrideMailTargetFolderProcessedPath { get; }
        string OverrideMailTargetFolderErrorPath { get; }
        Guid NextActivityId { get; set; }
        string CurrentMessagePath { get; }
        string CurrentReplyMessagePath { get; set; }
        string ArchivedImportObjectFileName { get; set; }
        List<StatsExportBatch> BatchStructures { get; }
        bool NotificationMailForwarded { get; set; }
        bool NotificationMailSentToAdmin { get; set; }
        bool NotificationRepliedToSender { get; set; }
        bool NotificationErrorMailForwarded { get; set; }
        bool NotificationErrorMailSentToAdmin { get; set; }
        bool NotificationRepliedErrorToSender { get; set; }
    }

    /// <summary>What was imported: a mail, file or folder with its documents.</summary>
    public interface IImportInfo
    {
        List<WorkflowDocument> Children { get; }
        List<ImportField> ImportFields { get; }
        string MessageID { get; }
    }

    public interface ILocator
    {
        Guid Id { get; }
        Guid ProjectId { get; }
        string Name { get; }
    }

    /// <summary>A locator that learns zones from validated batches.</summary>
    public interface ITrainable
    {
        string FieldTemplateId { get; }
        bool TrainingActivated { get; }
    }

    /// <summary>The result of one extraction field on a document.</summary>
    public interface IExtractionResult
    {
        IExtractionField ExtractionField { get; }
        List<IExtractionAlternative> Alternatives { get; }
        List<Medium> Media { get; }
        TrainingStates TrainingState { get; }
        string Value { get; }
    }

    public interface IExtractionField
    {
        Guid Id { get; }
        string Name { get; }
        ILocator Locator { get; }
        IExtractionField LocatorField { get; }
    }

    /// <summary>One candidate value of an extraction result, with where it was read.</summary>
    public interface IExtractionAlternative
    {
        string Value { get; }
        OcrLine Line { get; }
        int MediaIndex { get; }
        Guid? TrainingInitialFieldId { get; }
    }
}
