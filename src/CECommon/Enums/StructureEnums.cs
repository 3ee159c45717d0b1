namespace CECommon.Structures
{
    /// <summary>
    /// Kind of imported object (stored as int). Names that the connectors use for one kind are
    /// aliases: a mail from a mail server or a PST store, a message file, a folder, a trigger XML.
    /// </summary>
    public enum ImportObjectTypes
    {
        File = 0,
        FileGroup = File,
        Folder = 1,
        ImportFolder = Folder,
        MailMessage = 2,
        Mail = MailMessage,
        Email = MailMessage,
        MailMessageFile = MailMessage,
        PSTMessage = MailMessage,
        EmailMessage = 3,
        Message = EmailMessage,
        MailMessageInFolder = EmailMessage,
        StuurXmlTrigger = 4,
        Xml = StuurXmlTrigger,
        MailMessageReply = 5,
        EmailMessageAttachment = 6,
        AttachmentInMail = 7,
        PST = 8,
        AdHocExternal = 10,
        FileGroupAPI = 11,
        ImportMessageFile = 12,
        EntityEmail = 13,
        MailCommand = 14,
        ScanBlob = 15,
        Mail_Incomming = 16,
        Mail_Internal = 17,
        Mail_Outgoing = 18,
        ProcessFlow = 19,
        SubsequentObject = 20,
        User = 21
    }

    /// <summary>Where a workflow document came from.</summary>
    public enum OriginTypes
    {
        File,
        ImportData,
        InheritedFile,
        InheritedMail,
        MainMessageBeingProcessed,
        EmailBody,
        ProcessedEmail = EmailBody,
        Zip,
        InMailMessageZipArchive = Zip,
        Email,
        InMailMessageMsg = Email
    }

    /// <summary>How a batch was started or ended at its first logging (stored with the statistics).</summary>
    public enum InitProcessActions
    {
        InitExecute,
        LogAndImport,
        LogAndIgnore,
        LogAndFinalize,
        MessageDownloadError,
        RollbackInitError = MessageDownloadError,
        RollbackProcess,
        MoveSource
    }

    /// <summary>Stored as int in pattern settings.</summary>
    public enum MailAttachmentTypes
    {
        All = 0,
        Normal = 1,
        Inline = 2,
        Message = 3,
        OnlyBody = 4,
        OnlyPdf = 5
    }

    public enum ServiceTypes { Import }

    /// <summary>
    /// Kind of a progress message. Lower/upper case spellings are one kind; Default is Normal.
    /// </summary>
    public enum ProgressTypes
    {
        Normal,
        Default = Normal,
        Info,
        info = Info,
        Debug,
        debug = Debug,
        DEBUG = Debug,
        Warning,
        warning = Warning,
        Error,
        ErrorProcessingDetails,
        Block,
        Message,
        Verbose,
        Light,
        Highlight,
        SubItem,
        MAIN,
        INDIVIDUAL,
        Response,
        Update,
        Finish,
        Cancel
    }

    /// <summary>
    /// What happens to the source object after processing. Mail: Delete (always),
    /// DeletePermanently, DeleteAfterProcessing (only on success), its permanent variant,
    /// MoveToMailFolder; each connector's own name for these is an alias (PST: Delete, Succeed,
    /// MoveError, HTTPCallIfFailed, MoveSource in that order). File: Copy/Move always
    /// remove the source, the WhenSuccess variants only on success.
    /// </summary>
    public enum FinalizeLogic
    {
        None,
        Delete,
        DeleteOnly = Delete,
        DeletePermanently,
        DeleteOnly_Permanent = DeletePermanently,
        PermanentDelete = DeletePermanently,
        Succeed = DeletePermanently,
        DeleteAfterProcessing,
        OnSuccess = DeleteAfterProcessing,
        MoveError = DeleteAfterProcessing,
        DeleteAfterProcessingPermanently,
        HTTPCallIfFailed = DeleteAfterProcessingPermanently,
        OnSuccess_Permanent = DeleteAfterProcessingPermanently,
        PermanentDeleteIfEmpty = DeleteAfterProcessingPermanently,
        MoveToMailFolder,
        MoveOnly = MoveToMailFolder,
        MoveSource = MoveToMailFolder,
        CopyFile,
        MoveFileRename,
        CopyWhenSuccess,
        MoveWhenSuccess
    }

    public enum MessageSaveFormats
    {
        EmlFormat,
        EML = EmlFormat,
        MsgFormat,
        MhtmlFormat
    }

    public enum ExchangeAuthTypes { Default, ResourceOwnerPasswordCredentialFlow, ClientCredentialsFlow }

    /// <summary>
    /// Zip archives: PassThrough* keep the archive, Unzip* extract it (Parse is the mail
    /// importer's name for Unzip), Ignore skips it, Error rejects it.
    /// </summary>
    public enum ZipFileHandling
    {
        PassThrough,
        PassThroughEach,
        Unzip,
        Parse = Unzip,
        UnzipEach,
        UnzipRecursive,
        Ignore,
        Error
    }

    public enum UnsupportedContentLogics { Import, Ignore, Error }

    /// <summary>Kind of rule container in the reporting database.</summary>
    public enum RuleContainerTypes { Procedure, Purge, WhiteList, Routing }
}
