CREATE TABLE [ExtInfoFiles] (
    [Id] uniqueidentifier NOT NULL,
    [Filepath] nvarchar(max) NOT NULL,
    [FileName] nvarchar(max) NULL,
    [Extension] nvarchar(max) NULL,
    [Hash] nvarchar(max) NULL,
    [OrfFileName] nvarchar(max) NULL,
    [MetaAuthor] nvarchar(max) NULL,
    [MetaTitle] nvarchar(max) NULL,
    [MetaLastSavedBy] nvarchar(max) NULL,
    [MetaDateCreated] datetime2 NULL,
    [MetaDateLastChanged] datetime2 NULL,
    CONSTRAINT [PK_ExtInfoFiles] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [ExtInfos] (
    [Id] int NOT NULL IDENTITY,
    [ProcessId] int NOT NULL,
    [DocIndex] int NOT NULL,
    [DocumentId] uniqueidentifier NOT NULL,
    [OrgDocumentId] uniqueidentifier NULL,
    [ParentId] nvarchar(max) NULL,
    [FileName] nvarchar(max) NULL,
    [Hash] nvarchar(max) NULL,
    [DateReceived] datetime2 NULL,
    [PageCount1] int NULL,
    [PageCount2] int NULL,
    [Clean] bit NOT NULL,
    [Deleted] bit NOT NULL,
    [Ignored] bit NOT NULL,
    [SpecificDesc] bit NOT NULL,
    [UserFileName] nvarchar(max) NULL,
    [Note] nvarchar(max) NULL,
    [RemovalGrounds] nvarchar(max) NULL,
    [ValUsers] nvarchar(max) NULL,
    CONSTRAINT [PK_ExtInfos] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [ImportedObjects] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(max) NULL,
    [ObjectType] int NOT NULL,
    [UniqueUri] nvarchar(max) NULL,
    [From] nvarchar(max) NULL,
    [Subject] nvarchar(max) NULL,
    [To] nvarchar(max) NULL,
    [Size] bigint NOT NULL,
    [UserName] nvarchar(max) NULL,
    [ParentFolder] nvarchar(max) NULL,
    [DateReceived] datetime2 NULL,
    [DateLastModified] datetime2 NULL,
    [LastAccessed] datetime2 NULL,
    [ActiveServiceId] int NULL,
    CONSTRAINT [PK_ImportedObjects] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [LicenseInfos] (
    [Id] int NOT NULL IDENTITY,
    [LicenseId] nvarchar(max) NULL,
    [LicenseType] int NOT NULL,
    [RenewalType] int NOT NULL,
    [CntTotal] int NOT NULL,
    [CntRemaining] int NOT NULL,
    CONSTRAINT [PK_LicenseInfos] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [Projects] (
    [Id] int NOT NULL IDENTITY,
    [ProjectGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [Path] nvarchar(max) NULL,
    [IsActive] bit NOT NULL,
    [WorkingFolder] nvarchar(max) NULL,
    [LogFolder] nvarchar(max) NULL,
    CONSTRAINT [PK_Projects] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [PurgeHistories] (
    [Id] int NOT NULL IDENTITY,
    [LastPurge] datetime2 NOT NULL,
    [PurgeSuccess] bit NOT NULL,
    [RecordsPurged] int NOT NULL,
    [FilesPurged] int NOT NULL,
    [PurgeNote] nvarchar(max) NULL,
    CONSTRAINT [PK_PurgeHistories] PRIMARY KEY ([Id])
);
GO


CREATE TABLE [Attachments] (
    [Id] int NOT NULL IDENTITY,
    [AttachmentName] nvarchar(max) NULL,
    [ImportedObjectId] int NULL,
    CONSTRAINT [PK_Attachments] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Attachments_ImportedObjects_ImportedObjectId] FOREIGN KEY ([ImportedObjectId]) REFERENCES [ImportedObjects] ([Id])
);
GO


CREATE TABLE [ComponentBlobs] (
    [Id] int NOT NULL IDENTITY,
    [ComponentGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [ComponentType] int NOT NULL,
    [Data] nvarchar(max) NULL,
    [ProjectId] int NULL,
    CONSTRAINT [PK_ComponentBlobs] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ComponentBlobs_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [Profiles] (
    [Id] int NOT NULL IDENTITY,
    [ProfileGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [ProjectId] int NULL,
    [IsActive] bit NOT NULL,
    CONSTRAINT [PK_Profiles] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Profiles_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [Services] (
    [Id] int NOT NULL IDENTITY,
    [ServiceType] int NOT NULL,
    [ServerGuid] uniqueidentifier NOT NULL,
    [HostName] nvarchar(max) NULL,
    [ServiceIndex] int NOT NULL,
    [IpV4Address] nvarchar(max) NULL,
    [IpV6Address] nvarchar(max) NULL,
    [MacAddress] nvarchar(max) NULL,
    [ActivatedProjectId] int NULL,
    [LogFolder] nvarchar(max) NULL,
    [State] int NOT NULL,
    [LastLogUpdated] datetime2 NULL,
    [LastMonitorUpdated] datetime2 NULL,
    [PollingDays] nvarchar(max) NOT NULL,
    [PollingStartTime] datetime2 NOT NULL,
    [PollingEndTime] datetime2 NOT NULL,
    [PollingInterval] int NOT NULL,
    [IsProcessNewObjects] bit NOT NULL,
    [IsProcessPendingBatches] bit NOT NULL,
    [IsProcessPendingRuleMatching] bit NOT NULL,
    CONSTRAINT [PK_Services] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Services_Projects_ActivatedProjectId] FOREIGN KEY ([ActivatedProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [Workflows] (
    [Id] int NOT NULL IDENTITY,
    [ObjectGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [ProjectId] int NULL,
    [IsActive] bit NOT NULL,
    [IsApiVisible] bit NOT NULL,
    [AccountGuids] nvarchar(max) NULL,
    CONSTRAINT [PK_Workflows] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Workflows_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [Accounts] (
    [Id] int NOT NULL IDENTITY,
    [AccountGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [ProjectId] int NULL,
    [AccountHost] nvarchar(max) NULL,
    [AccountUserName] nvarchar(max) NULL,
    [AccountMailbox] nvarchar(max) NULL,
    [AccountDomain] nvarchar(max) NULL,
    [IsActive] bit NOT NULL,
    [IsApiVisible] bit NOT NULL,
    [ComponentBlobId] int NULL,
    CONSTRAINT [PK_Accounts] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Accounts_ComponentBlobs_ComponentBlobId] FOREIGN KEY ([ComponentBlobId]) REFERENCES [ComponentBlobs] ([Id]),
    CONSTRAINT [FK_Accounts_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [ExecutionContainers] (
    [Id] int NOT NULL IDENTITY,
    [ContainerGuid] uniqueidentifier NOT NULL,
    [Name] nvarchar(max) NULL,
    [SettingsName] nvarchar(max) NULL,
    [ContainerType] int NOT NULL,
    [ProjectId] int NULL,
    [AccountId] int NULL,
    [IsActive] bit NOT NULL,
    CONSTRAINT [PK_ExecutionContainers] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ExecutionContainers_Accounts_AccountId] FOREIGN KEY ([AccountId]) REFERENCES [Accounts] ([Id]),
    CONSTRAINT [FK_ExecutionContainers_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id])
);
GO


CREATE TABLE [Processes] (
    [Id] int NOT NULL IDENTITY,
    [ImportedObjectId] int NULL,
    [AccountId] int NULL,
    [WorkflowId] int NULL,
    [ExecutionContainerId] int NULL,
    [ProfileId] int NULL,
    [ProjectId] int NULL,
    [ServerId] int NULL,
    [ParentProcessId] int NULL,
    [AccountGroup] nvarchar(max) NULL,
    [ActivityType] int NOT NULL,
    [ActivityState] int NOT NULL,
    [ProcessState] int NOT NULL,
    [InitProcessAction] int NOT NULL,
    [ProcessNote] nvarchar(max) NULL,
    [MatchedRules] nvarchar(max) NULL,
    [StartDownloadTime] datetime2 NULL,
    [EndDownloadTime] datetime2 NULL,
    [StartProcessTime] datetime2 NULL,
    [EndProcessTime] datetime2 NULL,
    [LastUpdateTime] datetime2 NULL,
    [SrcMailFolder] nvarchar(max) NULL,
    [ProcMailFolder] nvarchar(max) NULL,
    [LicenseCount] int NOT NULL,
    [AdvLicenseCount] int NOT NULL,
    [PageLicenseCount] int NOT NULL,
    [PageCount] int NOT NULL,
    [Version] nvarchar(max) NULL,
    [ExternalProcessObjectPath] nvarchar(max) NULL,
    [NextActivityId] uniqueidentifier NOT NULL,
    [NextActivityName] nvarchar(max) NULL,
    [Priority] int NOT NULL,
    [IsEncrypted] bit NOT NULL,
    [IsExternalActivityFinished] bit NOT NULL,
    [BodyImported] bit NOT NULL,
    [CorruptedImportMailSent] bit NOT NULL,
    [ProcessFinished] bit NOT NULL,
    [ReprocessPending] bit NOT NULL,
    [CallbackUri] nvarchar(max) NULL,
    [ProcessTag1] nvarchar(max) NULL,
    [ProcessTag2] nvarchar(max) NULL,
    [ProcessTag3] nvarchar(max) NULL,
    [ProcessTag4] nvarchar(max) NULL,
    [ProcessTag5] nvarchar(max) NULL,
    [ProcessTagDescription] nvarchar(max) NULL,
    [LastActiveUser] nvarchar(max) NULL,
    CONSTRAINT [PK_Processes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Processes_Accounts_AccountId] FOREIGN KEY ([AccountId]) REFERENCES [Accounts] ([Id]),
    CONSTRAINT [FK_Processes_ExecutionContainers_ExecutionContainerId] FOREIGN KEY ([ExecutionContainerId]) REFERENCES [ExecutionContainers] ([Id]),
    CONSTRAINT [FK_Processes_ImportedObjects_ImportedObjectId] FOREIGN KEY ([ImportedObjectId]) REFERENCES [ImportedObjects] ([Id]),
    CONSTRAINT [FK_Processes_Profiles_ProfileId] FOREIGN KEY ([ProfileId]) REFERENCES [Profiles] ([Id]),
    CONSTRAINT [FK_Processes_Projects_ProjectId] FOREIGN KEY ([ProjectId]) REFERENCES [Projects] ([Id]),
    CONSTRAINT [FK_Processes_Services_ServerId] FOREIGN KEY ([ServerId]) REFERENCES [Services] ([Id]),
    CONSTRAINT [FK_Processes_Workflows_WorkflowId] FOREIGN KEY ([WorkflowId]) REFERENCES [Workflows] ([Id])
);
GO


CREATE TABLE [StatsProcesses] (
    [Id] int NOT NULL,
    [ImportedObjectId] int NULL,
    [AccountId] int NULL,
    [WorkflowId] int NULL,
    [ExecutionContainerId] int NULL,
    [ServiceId] int NULL,
    [ProjectId] int NULL,
    [AccountGroup] nvarchar(max) NULL,
    [BodyImported] bit NOT NULL,
    [InitProcessAction] int NOT NULL,
    [ProcessNote] nvarchar(max) NULL,
    [MatchedRules] nvarchar(max) NULL,
    [StartDownloadTime] datetime2 NULL,
    [EndDownloadTime] datetime2 NULL,
    [StartProcessTime] datetime2 NULL,
    [EndProcessTime] datetime2 NULL,
    [SrcMailFolder] nvarchar(max) NULL,
    [ProcMailFolder] nvarchar(max) NULL,
    [LicenseCount] int NOT NULL,
    [AdvLicenseCount] int NOT NULL,
    [PageLicenseCount] int NOT NULL,
    [PageCount] int NOT NULL,
    [DocCount] int NOT NULL,
    [DocCountError] int NOT NULL,
    [ObjectDeleted] bit NOT NULL,
    [ProcessState] int NOT NULL,
    [MailForwarded] bit NOT NULL,
    [MailSentToAdmin] bit NOT NULL,
    [RepliedToSender] bit NOT NULL,
    [ErrorMailForwarded] bit NOT NULL,
    [ErrorMailSentToAdmin] bit NOT NULL,
    [RepliedErrorToSender] bit NOT NULL,
    [ProcessResultPath] nvarchar(max) NULL,
    [ProcessResultCanDownload] bit NOT NULL,
    [ProcessResultRemovedTime] datetime2 NULL,
    [ProcessResultRemovedByUser] nvarchar(max) NULL,
    [ProcessTag1] nvarchar(max) NULL,
    [ProcessTag2] nvarchar(max) NULL,
    [ProcessTag3] nvarchar(max) NULL,
    [ProcessTag4] nvarchar(max) NULL,
    [ProcessTag5] nvarchar(max) NULL,
    [ProcessTagDescription] nvarchar(max) NULL,
    [LastActiveUser] nvarchar(max) NULL,
    CONSTRAINT [PK_StatsProcesses] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_StatsProcesses_ExecutionContainers_ExecutionContainerId] FOREIGN KEY ([ExecutionContainerId]) REFERENCES [ExecutionContainers] ([Id]),
    CONSTRAINT [FK_StatsProcesses_ImportedObjects_ImportedObjectId] FOREIGN KEY ([ImportedObjectId]) REFERENCES [ImportedObjects] ([Id]) ON DELETE SET NULL
);
GO


CREATE TABLE [ProcessSteps] (
    [Id] int NOT NULL IDENTITY,
    [ProcessId] int NOT NULL,
    [ActivityId] uniqueidentifier NOT NULL,
    [ActivityName] nvarchar(max) NULL,
    [ActivityType] int NOT NULL,
    [State] int NOT NULL,
    [DocCountStart] int NOT NULL,
    [DocCountEnd] int NOT NULL,
    [DocCountErrStart] int NOT NULL,
    [DocCountErrEnd] int NOT NULL,
    [StartProcessTime] datetime2 NULL,
    [EndProcessTime] datetime2 NULL,
    [User] nvarchar(max) NULL,
    [Note] nvarchar(max) NULL,
    [ObjectPath] nvarchar(max) NULL,
    CONSTRAINT [PK_ProcessSteps] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ProcessSteps_Processes_ProcessId] FOREIGN KEY ([ProcessId]) REFERENCES [Processes] ([Id]) ON DELETE CASCADE
);
GO


CREATE TABLE [StatsExportBatch] (
    [Id] int NOT NULL IDENTITY,
    [ArchivedMessageFileName] nvarchar(max) NULL,
    [ArchivedMessageReplyFileName] nvarchar(max) NULL,
    [StatsProcessId] int NULL,
    CONSTRAINT [PK_StatsExportBatch] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_StatsExportBatch_StatsProcesses_StatsProcessId] FOREIGN KEY ([StatsProcessId]) REFERENCES [StatsProcesses] ([Id])
);
GO


CREATE TABLE [StatsProcessStep] (
    [Id] int NOT NULL IDENTITY,
    [StatsProcessId] int NOT NULL,
    [ActivityIndex] int NOT NULL,
    [ActivityName] nvarchar(max) NULL,
    [ActivityType] int NOT NULL,
    [State] int NOT NULL,
    [DocCountStart] int NOT NULL,
    [DocCountEnd] int NOT NULL,
    [DocCountErrStart] int NOT NULL,
    [DocCountErrEnd] int NOT NULL,
    [StartProcessTime] datetime2 NULL,
    [EndProcessTime] datetime2 NULL,
    [User] nvarchar(max) NULL,
    [Note] nvarchar(max) NULL,
    CONSTRAINT [PK_StatsProcessStep] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_StatsProcessStep_StatsProcesses_StatsProcessId] FOREIGN KEY ([StatsProcessId]) REFERENCES [StatsProcesses] ([Id]) ON DELETE CASCADE
);
GO


CREATE TABLE [StatsRuleStep] (
    [Id] int NOT NULL IDENTITY,
    [RuleName] nvarchar(max) NULL,
    [IsMatched] bit NOT NULL,
    [StartProcessTime] datetime2 NOT NULL,
    [EndProcessTime] datetime2 NOT NULL,
    [StatsProcessId] int NULL,
    CONSTRAINT [PK_StatsRuleStep] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_StatsRuleStep_StatsProcesses_StatsProcessId] FOREIGN KEY ([StatsProcessId]) REFERENCES [StatsProcesses] ([Id])
);
GO


CREATE TABLE [StatsExportDoc] (
    [Id] int NOT NULL IDENTITY,
    [ArchivedOrgPage] nvarchar(max) NULL,
    [StatsExportBatchId] int NULL,
    CONSTRAINT [PK_StatsExportDoc] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_StatsExportDoc_StatsExportBatch_StatsExportBatchId] FOREIGN KEY ([StatsExportBatchId]) REFERENCES [StatsExportBatch] ([Id])
);
GO


CREATE TABLE [ArchivedDocStructs] (
    [Id] int NOT NULL IDENTITY,
    [BaseDocStructId] int NOT NULL,
    [ArchivedDoc] nvarchar(max) NULL,
    CONSTRAINT [PK_ArchivedDocStructs] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ArchivedDocStructs_StatsExportDoc_BaseDocStructId] FOREIGN KEY ([BaseDocStructId]) REFERENCES [StatsExportDoc] ([Id]) ON DELETE CASCADE
);
GO


CREATE INDEX [IX_Accounts_ComponentBlobId] ON [Accounts] ([ComponentBlobId]);
GO


CREATE INDEX [IX_Accounts_ProjectId] ON [Accounts] ([ProjectId]);
GO


CREATE INDEX [IX_ArchivedDocStructs_BaseDocStructId] ON [ArchivedDocStructs] ([BaseDocStructId]);
GO


CREATE INDEX [IX_Attachments_ImportedObjectId] ON [Attachments] ([ImportedObjectId]);
GO


CREATE INDEX [IX_ComponentBlobs_ProjectId] ON [ComponentBlobs] ([ProjectId]);
GO


CREATE INDEX [IX_ExecutionContainers_AccountId] ON [ExecutionContainers] ([AccountId]);
GO


CREATE INDEX [IX_ExecutionContainers_ProjectId] ON [ExecutionContainers] ([ProjectId]);
GO


CREATE INDEX [IX_Processes_AccountId] ON [Processes] ([AccountId]);
GO


CREATE INDEX [IX_Processes_ExecutionContainerId] ON [Processes] ([ExecutionContainerId]);
GO


CREATE INDEX [IX_Processes_ImportedObjectId] ON [Processes] ([ImportedObjectId]);
GO


CREATE INDEX [IX_Processes_ProfileId] ON [Processes] ([ProfileId]);
GO


CREATE INDEX [IX_Processes_ProjectId] ON [Processes] ([ProjectId]);
GO


CREATE INDEX [IX_Processes_ServerId] ON [Processes] ([ServerId]);
GO


CREATE INDEX [IX_Processes_WorkflowId] ON [Processes] ([WorkflowId]);
GO


CREATE INDEX [IX_ProcessSteps_ProcessId] ON [ProcessSteps] ([ProcessId]);
GO


CREATE INDEX [IX_Profiles_ProjectId] ON [Profiles] ([ProjectId]);
GO


CREATE INDEX [IX_Services_ActivatedProjectId] ON [Services] ([ActivatedProjectId]);
GO


CREATE INDEX [IX_StatsExportBatch_StatsProcessId] ON [StatsExportBatch] ([StatsProcessId]);
GO


CREATE INDEX [IX_StatsExportDoc_StatsExportBatchId] ON [StatsExportDoc] ([StatsExportBatchId]);
GO


CREATE INDEX [IX_StatsProcesses_ExecutionContainerId] ON [StatsProcesses] ([ExecutionContainerId]);
GO


CREATE INDEX [IX_StatsProcesses_ImportedObjectId] ON [StatsProcesses] ([ImportedObjectId]);
GO


CREATE INDEX [IX_StatsProcessStep_StatsProcessId] ON [StatsProcessStep] ([StatsProcessId]);
GO


CREATE INDEX [IX_StatsRuleStep_StatsProcessId] ON [StatsRuleStep] ([StatsProcessId]);
GO


CREATE INDEX [IX_Workflows_ProjectId] ON [Workflows] ([ProjectId]);
GO

IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NULL
BEGIN
    CREATE TABLE [__EFMigrationsHistory] (
        [MigrationId] nvarchar(150) NOT NULL,
        [ProductVersion] nvarchar(32) NOT NULL,
        CONSTRAINT [PK___EFMigrationsHistory] PRIMARY KEY ([MigrationId])
    );
END;
GO

INSERT INTO [__EFMigrationsHistory] ([MigrationId], [ProductVersion])
VALUES (N'20250601000000_ReportingModel', N'10.0.15');
GO
