/*
 * Sends the notification mails of a batch. The MailNotifier base fills placeholders, builds the
 * message and hands it to OutgoingMailSender. Each subclass chooses the recipients: the profile's
 * To list, with the imported message attached (Fw) or not (Other), or the sender of the imported
 * message (Reply). After a successful send, each subclass sets its own flag on the process;
 * isError picks the error or the normal flag. Execute stores the populator in FieldPop before
 * anything is filled.
 */
using Aspose.Email;
using CEActMailNotification.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActMailNotification
{
    /// <summary>
    /// Base of the notification steps: builds a mail from a notification profile, with its field
    /// placeholders filled from the batch, and sends it.
    /// </summary>
    public abstract class MailNotifier : ActivityBase
    {
        protected MailNotifier(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public IFieldPopulator FieldPop { get; set; }

        protected string Fill(string text, IDocumentProcess docProcess)
        {
            // A null text becomes "", so callers can test Length without a null check. Without a
            // populator the text is used unfilled.
            return FieldPop == null ? text ?? "" : FieldPop.ConvertText(text ?? "", docProcess);
        }

        /// <summary>The body counts as HTML when it holds "html" or a closing tag, as the service's own mails do.</summary>
        protected MailMessage Compose(IDocumentProcess docProcess, EmailNotificationSettings settings, string to, string subject)
        {
            // OutgoingMailSettings is looked up through its event on each read; without a profile,
            // From stays null here.
            var msg = new MailMessage { From = settings.OutgoingMailSettings?.From, To = to, Subject = subject };
            var body = Fill(settings.Body, docProcess);
            // The test is case-sensitive and loose: "Batch <b>done</b>" is sent as HTML, and so is
            // a plain text that merely mentions "html".
            if (body.Contains("html") || body.Contains("</") || body.Contains("/>"))
            {
                msg.HtmlBody = body;
            }
            else
            {
                msg.Body = body;
            }
            return msg;
        }

        protected void Send(EmailNotificationSettings settings, MailMessage msg)
        {
            progress?.Report(new ProgressMessage("Sending notification mail to " + string.Join("; ", msg.To.Select(p => p.Address)), processId));
            OutgoingMailSender.Send(settings.OutgoingMailSettings, msg, ct, s => progress?.Report(new ProgressMessage(s, processId)));
        }
    }

    /// <summary>Forwards the imported message, as an attachment, to the profile's recipients.</summary>
    public class MailNotifierFw : MailNotifier
    {
        public MailNotifierFw(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            FieldPop = pop;
            SendNotificationMailForward(docProcess, (EmailNotificationSettings)settings, false);
        }

        public void SendNotificationMailForward(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError)
        {
            var msg = Compose(docProcess, settings, Fill(settings.To, docProcess), Fill(settings.Subject, docProcess));
            var path = docProcess.CurrentMessagePath;
            if (File.Exists(path))
            {
                // The using keeps the stream open until the method ends, after Send, so the
                // attachment can still be read while the mail goes out.
                using var stream = File.OpenRead(path);
                // A ".eml" file is attached as an RFC 822 message; any other file is labelled as
                // an Outlook message. Without a message file, the mail goes out with no
                // attachment.
                msg.AddAttachment(new Attachment(stream, Path.GetFileName(path), path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) ? "message/rfc822" : "application/vnd.ms-outlook"));
            }
            Send(settings, msg);
            if (isError)
            {
                docProcess.NotificationErrorMailForwarded = true;
            }
            else
            {
                docProcess.NotificationMailForwarded = true;
            }
        }
    }

    /// <summary>Sends the profile's mail to its own recipients (an administrator, a team).</summary>
    public class MailNotifierOther : MailNotifier
    {
        public MailNotifierOther(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            FieldPop = pop;
            SendNotificationMailOther(docProcess, (EmailNotificationSettings)settings, false);
        }

        public void SendNotificationMailOther(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError)
        {
            Send(settings, Compose(docProcess, settings, Fill(settings.To, docProcess), Fill(settings.Subject, docProcess)));
            if (isError)
            {
                docProcess.NotificationErrorMailSentToAdmin = true;
            }
            else
            {
                docProcess.NotificationMailSentToAdmin = true;
            }
        }
    }

    /// <summary>
    /// Answers the sender of the imported message. The reply is first written next to the message
    /// (CurrentReplyMessagePath), then sent.
    /// </summary>
    public class MailNotifierReply : MailNotifier
    {
        public MailNotifierReply(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            FieldPop = pop;
            var set = (EmailNotificationSettings)settings;
            GenerateReplyMessage(docProcess, set, false);
            // The reply is loaded back from the file just saved, so what is sent is exactly what
            // was written to disk.
            SendNotificationMailReply(docProcess, set, false, MailMessage.Load(docProcess.CurrentReplyMessagePath));
        }

        /// <summary>Without a subject of its own the reply takes "RE: " and the original subject.</summary>
        public void GenerateReplyMessage(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError)
        {
            var path = docProcess.CurrentMessagePath;
            if (!File.Exists(path))
            {
                throw new Exception("The batch has no imported message to reply to");
            }
            var original = MailMessage.Load(path);
            if (original.From == null)
            {
                throw new Exception("The imported message has no sender to reply to");
            }
            var subject = Fill(settings.Subject, docProcess);
            // The reply goes to the original sender's address only. A subject that fills to ""
            // falls back to "RE: " plus the original subject.
            var reply = Compose(docProcess, settings, original.From.Address, subject.Length > 0 ? subject : "RE: " + original.Subject);
            // "in/123.msg" becomes "in/123.reply.eml", next to the message and overwriting any
            // earlier reply there.
            docProcess.CurrentReplyMessagePath = Path.ChangeExtension(path, ".reply.eml");
            reply.Save(docProcess.CurrentReplyMessagePath, SaveOptions.DefaultEml);
        }

        public void SendNotificationMailReply(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError, MailMessage reply)
        {
            Send(settings, reply);
            if (isError)
            {
                docProcess.NotificationRepliedErrorToSender = true;
            }
            else
            {
                docProcess.NotificationRepliedToSender = true;
            }
        }
    }
}
