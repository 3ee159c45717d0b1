using CEActExtraction.Settings.Patterns.PatternTypes;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Settings;
using Newtonsoft.Json;

namespace CEImport
{
    /// <summary>
    /// One batch on its way through the service: what was imported (Info, the message or file),
    /// its documents (Attachments, a tree whose leaves are exported), the account and the workflow
    /// rule matching chose for it, its working folders and the counters and notes the reporting
    /// database keeps. Stored as JSON (state files, batch.json) to be resumed; the database entity,
    /// the loaded message and the recorded exceptions are not stored.
    /// Working folders: root\name\{session}-{index}\{name}_0_{time}\0 (MsgWorkingFolder), with the
    /// documents in A, the state files in States and the API batch in Api below it.
    /// </summary>
    [Serializable]
    public class BaseDocumentProcess : IDocumentProcess
    {
        public BaseDocumentProcess()
        {
            Version = typeof(BaseDocumentProcess).Assembly.GetName().Version?.ToString();
        }

        public BaseDocumentProcess(int indexInMessageCollection, DataBaseSettings dbSettings) : this()
        {
            IndexInMessageCollection = indexInMessageCollection;
            SetDatabase(dbSettings);
        }

        public BaseDocumentProcess(int indexInMessageCollection, MailAccountUser mailAccountUser, DataBaseSettings dbSettings = null) : this(indexInMessageCollection, dbSettings)
        {
            CurrentMailAccountUser = mailAccountUser;
        }

        public BaseDocumentProcess(int indexInMessageCollection, string pstFileName, DataBaseSettings dbSettings) : this(indexInMessageCollection, dbSettings)
        {
            PstFileName = pstFileName;
        }

        #region Source and account
        public ImportInfo Info { get; set; }
        public int IndexInMessageCollection { get; set; }
        public CEFileInfo CurrentFile { get; set; }
        public CEFileInfo CurrentFolder { get; set; }
        public List<CEFileInfo> CurrentFileGroup { get; set; }
        public MailAccountUser CurrentMailAccountUser { get; set; }
        public string PstFileName { get; set; }

        /// <summary>The loaded mail; reloaded from CurrentMessagePath on resume.</summary>
        [JsonIgnore]
        public Aspose.Email.MailMessage CurrentMessage { get; set; }
        public string CurrentMessagePath { get; set; }
        public string CurrentReplyMessagePath { get; set; }
        public string UniqueUri { get; set; }
        public string SrcMailFolder { get; set; }
        public string ProcessingMailFolder { get; set; }
        public string DestMailFolder { get; set; }

        /// <summary>Target folders of the workflow's completion: processed, then error.</summary>
        public List<string> MailFolderCollection { get; set; }
        public List<ImportField> ImportBatchFields { get; set; }
        public int ImportedObjectId { get; set; }

        private BaseAccountSettings accountSettings;

        public BaseAccountSettings AccountSettings
        {
            get => accountSettings;
            set
            {
                accountSettings = value;
                if (value != null)
                {
                    AccountSettingsId = value.Id;
                }
            }
        }
        public Guid AccountSettingsId { get; set; }
        #endregion

        #region Database
        [JsonIgnore]
        public DataBaseSettings DataBaseSettings { get; private set; }

        /// <summary>The process row in the reporting database.</summary>
        [JsonIgnore]
        public CECommon.Structures.Process EntityProcess { get; set; } = new();

        /// <summary>Process id kept in the stored batch, where the database entity is not stored.</summary>
        public int ProcessIdTemp { get; set; }
        public int ProcessId => EntityProcess?.Id > 0 ? EntityProcess.Id : ProcessIdTemp;
        public Guid ConfigId { get; set; }
        public string Version { get; set; }
        public int Priority { get; set; }
        public InitProcessActions InitProcessAction { get; set; }
        public string InitProcessNote { get; set; }
        public bool IsFinalized { get; set; }
        public bool ObjectDeleted { get; set; }

        [JsonIgnore]
        public List<ProcessException> Exceptions { get; set; } = new();

        public DateTime StartDownloadTime { get; set; }
        public DateTime EndDownloadTime { get; set; }
        public DateTime StartRuleMatchTime { get; set; }
        public DateTime EndRuleMatchTime { get; set; }
        public DateTime StartProcessTime { get; set; }
        public DateTime EndProcessTime { get; set; }

        public string ProcessTag1 { get; set; }
        public string ProcessTag2 { get; set; }
        public string ProcessTag3 { get; set; }
        public string ProcessTag4 { get; set; }
        public string ProcessTag5 { get; set; }
        public string ProcessTagDescription { get; set; }

        public int PageCount { get; set; }
        public int DocLicenseCount { get; set; }

        /// <summary>Rules with a locator pattern evaluated for the batch (advanced recognition).</summary>
        public int AdvLicenseCount { get; set; }
        public int AnoPageLicenseCount { get; set; }
        public int PageLicenseCountRemoved { get; set; }

        public bool NotificationMailForwarded { get; set; }
        public bool NotificationMailSentToAdmin { get; set; }
        public bool NotificationRepliedToSender { get; set; }
        public bool NotificationErrorMailForwarded { get; set; }
        public bool NotificationErrorMailSentToAdmin { get; set; }
        public bool NotificationRepliedErrorToSender { get; set; }
        public string ArchivedImportObjectFileName { get; set; }
        public string ArchivedMessageReplyFileName { get; set; }
        public List<StatsExportBatch> BatchStructures { get; set; } = new();

        public void SetDatabase(DataBaseSettings dbSettings)
        {
            DataBaseSettings = dbSettings;
        }

        /// <summary>Copies the process id into the stored batch before it is written.</summary>
        public void StoreProcessId()
        {
            ProcessIdTemp = ProcessId;
        }

        public void AddException(ProcessException exception)
        {
            (Exceptions ??= new()).Add(exception);
        }
        #endregion

        #region Workflow
        /// <summary>
        /// Workflow of the batch, held by the batch's account settings while it is the one chosen for
        /// this batch (WorkflowId), so a shared account's choice for an earlier batch is not taken;
        /// a stored (extended) copy takes precedence.
        /// </summary>
        [JsonIgnore]
        public Workflow SelectedWorkflow
        {
            get => StoredSelectedWorkflow ?? (WorkflowId != Guid.Empty && AccountSettings?.SelectedWorkflow?.Id == WorkflowId ? AccountSettings.SelectedWorkflow : null);
            set
            {
                WorkflowId = value?.Id ?? Guid.Empty;
                if (AccountSettings != null)
                {
                    AccountSettings.SelectedWorkflow = value;
                }
            }
        }

        /// <summary>A copy of the workflow with the activities of included workflows added.</summary>
        public Workflow StoredSelectedWorkflow { get; set; }

        public IWorkflow ISelectedWorkflow => SelectedWorkflow;
        public Guid WorkflowId { get; set; }
        public Guid ExecutionContainerId { get; set; }
        public List<Guid> IncludedWorkflowIds { get; set; } = new();
        public Guid CurrentActivityId { get; set; }
        public Guid NextActivityId { get; set; }
        public Guid PartialValidationActivityId { get; set; }
        public bool PartialValidationSuspended { get; set; }
        public Guid ExternalActivitySettingsId { get; set; }
        public bool IsExternalActivityPassed { get; set; }
        public bool ValidationTrainingPrevention { get; set; }
        public bool IsSkipAllBeforeValidation { get; set; }
        public FinalizeLogic? OverrideFinalizationLogic { get; set; }
        public string OverrideMailTargetFolderProcessedPath { get; set; }
        public string OverrideMailTargetFolderErrorPath { get; set; }

        public string ProcessIdExternal { get; set; }
        public string ProcessNameExternal { get; set; }
        public string TenantIdExternal { get; set; }
        public Guid? TransactionIdExternal { get; set; }
        public int OldDocumentStateExternal { get; set; }

        /// <summary>
        /// Runs the account's rules flow for the imported item: from the start node each rule
        /// condition leads on by its first end point when the rule matches and by its second when it
        /// does not (a disabled rule never matches), until a process, finalize-only or ignore node is
        /// reached. Returns the rules tried and that node (the execution container: a workflow or a completion profile).
        /// </summary>
        public (List<StatsRuleStep>, ActivityContainer) GetDocProcessExecutionBlock(ImportInfo info, BaseAccountSettings account, IProgress<ProgressMessage> progress, CancellationToken ct, bool isNoDeletion, bool isTest, ReportDataHandler reportDataHandler)
        {
            var steps = new List<StatsRuleStep>();
            var activities = account.Rulesflow.Activities;
            var visited = new HashSet<Guid>();
            var act = activities.FirstOrDefault(p => p.ActivityType == ActivityTypes.StartNode);
            var type = isTest ? ProgressTypes.Info : ProgressTypes.Debug;
            while (act != null && visited.Add(act.Id))
            {
                ct.ThrowIfCancellationRequested();
                Guid next;
                switch (act.ActivityType)
                {
                    case ActivityTypes.ProcessNode:
                    case ActivityTypes.FinalizeEx:
                    case ActivityTypes.IgnoreEx:
                        progress?.Report(new ProgressMessage($"Rules flow result: {act.Name}", ProcessId, type));
                        return (steps, act as ActivityContainer);
                    case ActivityTypes.ConditionNode:
                        var rule = act.ActivitySettings as RuleSettings;
                        var step = new StatsRuleStep { RuleName = rule?.Name ?? act.Name, StartProcessTime = DateTime.Now };
                        if (rule != null && rule.Enabled)
                        {
                            step.IsMatched = rule.MatchToRule(info, progress, ct, this);
                            if (HasLocatorPattern(rule.Pattern))
                            {
                                AdvLicenseCount++;
                            }
                        }
                        step.EndProcessTime = DateTime.Now;
                        steps.Add(step);
                        progress?.Report(new ProgressMessage($"Rule '{step.RuleName}': {(step.IsMatched ? "matched" : "not matched")}", ProcessId, type));
                        next = act.EndPoints.ElementAtOrDefault(step.IsMatched ? 0 : 1)?.TargetId ?? Guid.Empty;
                        break;
                    default:
                        next = act.SingleEndPoint?.TargetId ?? Guid.Empty;
                        break;
                }
                act = activities.FirstOrDefault(p => p.Id == next);
            }
            throw new Exception($"The rules flow of account '{account.Name}' leads to no process node");
        }

        private static bool HasLocatorPattern(BasePattern pattern)
        {
            return pattern != null && ((pattern as RulePattern)?.PatternType == RulePatternTypes.Locator || pattern.Patterns.Any(HasLocatorPattern));
        }

        /// <summary>Makes the matched container the account's selection and the batch's workflow.</summary>
        public void SetDocProcessRules(BaseAccountSettings account, List<StatsRuleStep> matchedRules, ActivityContainer container)
        {
            AccountSettings = account;
            account.SelectedExecutionContainer = container;
            account.SelectedWorkflow = container?.ActivitySettings as Workflow;
            ExecutionContainerId = container?.Id ?? Guid.Empty;
            WorkflowId = container?.ActivitySettingsId ?? Guid.Empty;
            if (Info != null)
            {
                Info.MatchedRules = matchedRules;
                Info.MatchedContainer = container;
            }
        }
        #endregion

        #region Documents
        /// <summary>The documents of the batch; containers (mails, archives) hold their parts as children.</summary>
        public List<WorkflowDocument> Attachments { get; set; } = new();

        /// <summary>The imported files as they were before the batch's documents were built.</summary>
        public List<WorkflowDocument> OriginalImportedFiles { get; set; } = new();
        public List<DocumentType> CurrentDocumentTypes { get; set; } = new();
        public List<DocumentType> CurrentAssignedDocumentTypes { get; set; }
        public DocumentExtractionResults ExtractionResults { get; set; } = new();

        private static bool IsError(WorkflowDocument doc) => doc.DocumentState.State is DocumentState.DocumentStates.Exception or DocumentState.DocumentStates.ExportError;

        private static IEnumerable<WorkflowDocument> AllLevels(IEnumerable<WorkflowDocument> docs) => docs.Where(p => p != null).SelectMany(p => new[] { p }.Concat(AllLevels(p.Children)));

        public List<WorkflowDocument> AllDocumentsAllLevels => AllLevels(Attachments ?? new()).ToList();
        public List<WorkflowDocument> AllDocumentsAllLevelsError => AllDocumentsAllLevels.Where(IsError).ToList();

        /// <summary>The leaves of the document tree except excluded ones.</summary>
        public List<WorkflowDocument> AllExportDocumentsAll => (Attachments ?? new()).Where(p => p != null).SelectMany(p => p.ExportDocuments)
            .Where(p => p.DocumentState.State != DocumentState.DocumentStates.Excluded).ToList();
        public List<WorkflowDocument> AllExportDocuments => AllExportDocumentsAll.Where(p => !IsError(p)).ToList();
        public List<WorkflowDocument> AllExportDocumentsError => AllExportDocumentsAll.Where(IsError).ToList();

        /// <summary>The export documents of the document types assigned to the current activity (unclassified ones count as "Unclassified").</summary>
        public List<WorkflowDocument> CurrentExportDocuments => CurrentAssignedDocumentTypes == null ? AllExportDocuments
            : AllExportDocuments.Where(d => (d.DocumentTypes.Any() ? d.DocumentTypes.Select(t => t.Id) : new[] { DocumentType.UnclassifiedId })
                .Any(id => CurrentAssignedDocumentTypes.Any(t => t.Id == id))).ToList();

        private static WorkflowDocument MessageDocument(WorkflowDocument doc)
        {
            while (doc != null && doc.MessageFrom == null)
            {
                doc = doc.Parent;
            }
            return doc;
        }

        /// <summary>Sender of the mail the document came from (itself or a parent), null if none.</summary>
        public MailAddress GetDocInheritedMessageFrom(WorkflowDocument doc) => MessageDocument(doc)?.MessageFrom;
        public DateTime? GetDocInheritedMessageDateReceived(WorkflowDocument doc) => MessageDocument(doc)?.MessageDateReceived;
        public string GetDocInheritedMessageId(WorkflowDocument doc) => MessageDocument(doc)?.MessageID;
        #endregion

        #region Working folders
        public string RootWorkingFolder { get; set; }
        public string AccountTempFolder { get; set; }
        public string SessionWorkingFolder { get; set; }
        public string MsgWorkingFolder { get; set; }
        public string AttachmentWorkingFolder => SubFolder("A");
        public string BatchStatesFolder => SubFolder("States");
        public string ApiImportFolder => SubFolder("Api");

        private string SubFolder(string name) => MsgWorkingFolder == null ? null : Path.Combine(MsgWorkingFolder, name);

        /// <summary>Creates a new, empty set of working folders for the batch below root\name; a second call for the same root and name keeps the batch's folders.</summary>
        public void GenerateWorkingFolder(string rootFolder, string name, string index)
        {
            if (MsgWorkingFolder != null && AccountTempFolder == Path.Combine(rootFolder, name))
            {
                return;
            }
            RootWorkingFolder = rootFolder;
            AccountTempFolder = Path.Combine(rootFolder, name);
            SessionWorkingFolder = Path.Combine(AccountTempFolder, Guid.NewGuid().ToString("N")[..8] + "-" + index);
            MsgWorkingFolder = Path.Combine(SessionWorkingFolder, $"{name}_0_{DateTime.Now:yyyyMMddHHmmssfff}", "0");
            Directory.CreateDirectory(AttachmentWorkingFolder);
            Directory.CreateDirectory(BatchStatesFolder);
            Directory.CreateDirectory(ApiImportFolder);
        }

        /// <summary>Drops the stored states and batch.json of an API batch, so its files can be taken in again.</summary>
        public void ResetApiImportFolders()
        {
            if (BatchStatesFolder != null && Directory.Exists(BatchStatesFolder))
            {
                Directory.Delete(BatchStatesFolder, true);
                Directory.CreateDirectory(BatchStatesFolder);
            }
            var batchFile = ApiImportFolder == null ? null : Path.Combine(ApiImportFolder, "batch.json");
            if (File.Exists(batchFile))
            {
                File.Delete(batchFile);
            }
        }

        /// <summary>Path (without extension) the batch's message is saved under.</summary>
        public string GenerateMessageFileName(string name = "Message")
        {
            return Path.Combine(MsgWorkingFolder, name);
        }

        /// <summary>Path (without extension) for the converted body of the document stored at fileName.</summary>
        public string GenerateBodyFileNameEmbedded(string fileName)
        {
            return fileName + "_body";
        }

        /// <summary>Removes the batch's working folders (a test run's whole folder) unless they are to be kept.</summary>
        public void DeleteMsgFolder(bool isTest, bool isNoDeletion)
        {
            var folder = isTest ? AccountTempFolder : SessionWorkingFolder;
            if (!isNoDeletion && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        #endregion
    }
}
