namespace CECommon.Structures;

/// <summary>
/// Settings of the completion step: what happens to the source file or mail after a batch, and
/// the mail folder a mail is moved to.
/// </summary>
[Serializable]
public class CompletionSettings : SettingsProfile
{
    public FinalizeLogic FinalizeLogicFile { get; set; }
    public FinalizeLogic FinalizeLogicMail { get; set; }

    /// <summary>The target path is a custom path whose segments hold field placeholders and is created when missing.</summary>
    public bool IsMailFolderCustom { get; set; }

    /// <summary>Mail folder path below the mailbox root, segments separated by '/'.</summary>
    public string MailFolderTargetPath { get; set; }

    public bool SetAsRead { get; set; }
}
