namespace CECommon
{
    /// <summary>
    /// State of a batch in the reporting database (stored as int). Names that the code uses for
    /// one state are aliases.
    /// </summary>
    public enum ProcessStates
    {
        Unknown = 0,
        InProcess = 1,
        RuleMatchPending = 2,
        PendingRuleMatching = RuleMatchPending,
        RULE_MATCH_PENDING = RuleMatchPending,
        ImportPending = 3,
        IMPORT_PENDING = ImportPending,
        READY_FOR_PROCESSING = 4,
        ExternalProcessed = 5,
        ExternalDocNotFound = 6,
        PendingManualAction = 7,
        Reprocess = 8,
        ReprocessArchive = 9,
        RestartArchive = 10,
        RerouteArchive = 11,
        Rerouted = 12,
        ReviewFailed = 13,
        ProcessInvalid = 14,
        SendToError = 15,
        Errored = SendToError,
        CriticalError = 16,
        CriticalErrorPending = 17,
        RollbackPending = 18,
        RolledBack = RollbackPending,
        RollbackMoveMail = RollbackPending,
        Delete = 19,
        Resumed = 20,
        InError = 21,
        FAILED = 22,
        Completed = 23,
        BatchProcessCompleted = Completed,
        Processed = 24,
        Success = 25,
        Finished = 26,
        ProcessTerminated = 27
    }

    /// <summary>
    /// State of a batch's current activity and of a process step (stored as int).
    /// </summary>
    public enum ActivityStates
    {
        Undefined = 0,
        SUCCEEDED = Undefined,
        Running = 1,
        Ok = 2,
        ResultOk = 3,
        Error = 4,
        Suspended = 5,
        Completing = 6,
        ActivityCompleting = 7,
        Completed = 8,
        SessionFinished = 9,
        StartProcess = 10,
        ProcessLate = 11,
        ProcessInvalid = 12,
        ReviewFailed = 13,
        Rerouted = 14
    }

    public enum ActivityTypes
    {
        None = 0,
        Import, StartProcess, StartNode, ProcessNode, ConditionNode, Rule, RuleCondition, RuleExtraction,
        WF, IncludeWorkflow, GoTo, Condition, ConditionMerge, SplitCondition, SplitConditionMerge, FlowCondition, TimerFlowStep, Comment,
        MonitorAction, Monitor = MonitorAction, RouteAction, RouteToServer, Purge, WhiteList, BlackWhitelisting, CheckProcessedIds,
        CompleteProcess, CompletionProcessed, CompletionError, FinalizeEx, IgnoreEx,
        InputConnector, ImageImport, ImageExport, InboxExport, Insertion, SimpleInsertion, FileInsertion, EmailImport, EmailExport, ServiceExport,
        EmailNotificationImportedForward, EmailNotificationImportedOriginator, EmailNotificationImportedOther,
        EmailNotificationErrorForward, EmailNotificationErrorOriginator, EmailNotificationErrorOther, EmailForward, EmailReply, EmailSpecific,
        Archive, ArchiveImported, ArchiveError, AutoBarcodeAnnotation, ManBarcodeAnnotation, TextAnnotation, TextOverlay, BarcodeOverlay,
        ZoneSelection, ZoneValidation, ZoneRemoval, DarkZoneRemoval, DimensionNormalization, Redaction, ClearRedaction,
        Separation, AttachmentSeparation, Merge, Conversion, FileConversion, FileConvert, Classification, TrainClassify, DocumentTypes,
        Recognition, Extraction, Validation, PartialValidation, ValidationTraining, HandzoneTraining, DocReview,
        ExchangeKc, ConnectorKC, InterfaceTransfer, Removal, Package, Packaging, Sort, Routing, BatchSplitting, BatchMerging,
        DupRemoval, DuplicateInformationRemoval, ExportExtInfo, ExtInfoExport, StufImport, StufExport, Mip, MipImport,
        Script, ScriptProcessed, ScriptError, ErrorScript, Plugin
    }

    /// <summary>
    /// Where a pasted (stored) item goes: Copy adds it keeping existing items, MakeNew adds it as a
    /// new (renamed) copy, Replace overwrites the existing item.
    /// </summary>
    public enum RulePasteLogic
    {
        Copy,
        AddOnly = Copy,
        MakeNew,
        AddAndRename = MakeNew,
        Replace,
        Overwrite = Replace
    }

    /// <summary>Stored as int in rule and pattern settings.</summary>
    public enum Applications
    {
        Mail = 0,
        Folder = 1
    }

    /// <summary>Licence add-ons (stored as int in the licence).</summary>
    public enum Addons
    {
        AdvancedRecognition = 0,
        AdvancedPdf = 1,
        HandPrint = 2,
        KcExport = 3,
        AbbyyFre = 4
    }

    public enum OcrEngineTypes { AbbyyFre, AdvancedOcr }

    public enum IcrEngineTypes { AdvancedIcr }

    public enum BarcodeEngineTypes { Abbyy, AdvancedBarcodeReader }

    public enum PdfExportTypes { AdvancedPdf }

    /// <summary>
    /// The product program this code runs in. The import service is one program known under
    /// three names.
    /// </summary>
    public enum ExecutingAssembly
    {
        CEImport,
        Server = CEImport,
        CESERVICE = CEImport,
        ServerExe,
        Connectors,
        OCServer,
        CE,
        CEConfiguration
    }

    public enum ExchangeMailProtocols { Ews, MSGraph }

    public enum MsGraphAuthTypes
    {
        ClientCredentials,
        ResourceOwnerPasswordCredentials,
        Ropc = ResourceOwnerPasswordCredentials,
        DeviceCode
    }
}
