using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>
/// One progress report of a running import. Plain texts are Normal; the exception forms are
/// Errors, tied either to a batch (DocProcess) or to a process id.
/// </summary>
public class ProgressMessage
{
    public ProgressMessage()
    {
    }

    public ProgressMessage(string text, int processId = 0, ProgressTypes type = ProgressTypes.Normal)
    {
        Text = text;
        this.processId = processId;
        Type = type;
    }

    public ProgressMessage(string text, Exception exception, IDocumentProcess docProcess = null, bool isSendMail = false, bool forceWrite = false)
        : this(text, 0, ProgressTypes.Error)
    {
        Exception = exception;
        DocProcess = docProcess;
        IsSendMail = isSendMail;
        ForceWrite = forceWrite;
    }

    public ProgressMessage(string text, Exception exception, bool isSendMail, int processId = 0)
        : this(text, processId, ProgressTypes.Error)
    {
        Exception = exception;
        IsSendMail = isSendMail;
    }

    public string Text { get; set; }

    public ProgressTypes Type { get; set; }

    public int processId { get; set; }

    public Exception Exception { get; set; }

    public IDocumentProcess DocProcess { get; set; }

    /// <summary>The error is also mailed to the administrator.</summary>
    public bool IsSendMail { get; set; }

    /// <summary>The message is written whatever the configured progress level.</summary>
    public bool ForceWrite { get; set; }

    /// <summary>An object handed to the listener instead of a text (an import info, an account, folders).</summary>
    public object Object { get; set; }
}
