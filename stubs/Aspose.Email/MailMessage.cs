// Stand-in for the paid Aspose.Email library: the mail message, read from and written to EML, MSG and MHTML.
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using Msg = MsgReader.Outlook;

namespace Aspose.Email
{
    public enum MailPriority
    {
        Normal,
        Low,
        High
    }

    /// <summary>
    /// A mail message as plain fields. One loaded from EML also keeps its MIME form and is written
    /// back as loaded; any other message is built from the fields when saved.
    /// </summary>
    public class MailMessage
    {
        private static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        private MimeMessage source;
        internal DateTimeOffset? MapiCreationTime;

        public string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public MailAddress From { get; set; }
        public MailAddressCollection To { get; set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; set; } = new MailAddressCollection();
        /// <summary>The date in UTC; DateTime.MinValue when the message has none.</summary>
        public DateTime Date { get; set; }
        public string MessageId { get; set; }
        public MailPriority Priority { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public List<LinkedResource> LinkedResources { get; } = new List<LinkedResource>();
        public List<AlternateView> AlternateViews { get; } = new List<AlternateView>();

        public void AddAttachment(Attachment attachment) => Attachments.Add(attachment);

        public static MailMessage Load(string fileName) => Load(fileName, null);

        public static MailMessage Load(string fileName, LoadOptions options)
        {
            using (var fs = File.OpenRead(fileName))
            {
                return Load(fs, options);
            }
        }

        public static MailMessage Load(Stream stream) => Load(stream, null);

        /// <summary>
        /// Without options the format is told by the content (an OLE file is MSG, anything else EML).
        /// </summary>
        public static MailMessage Load(Stream stream, LoadOptions options)
        {
            byte[] data = ReadAll(stream);
            bool isMsg = options is MsgLoadOptions || options == null && data.AsSpan().StartsWith(OleMagic);
            return isMsg ? FromMsg(new MemoryStream(data)) : FromMime(MimeMessage.Load(new MemoryStream(data)));
        }

        public void Save(string fileName, SaveOptions options)
        {
            using (var fs = File.Create(fileName))
            {
                Save(fs, options);
            }
        }

        public void Save(Stream stream, SaveOptions options)
        {
            // Only the save type is read here, and the other settings of the options, such as
            // preserved dates, signature or original boundaries, are ignored. In Aspose.Email
            // those settings change what is written.
            switch (options.MailMessageSaveType)
            {
                case MailMessageSaveType.OutlookMessageFormatUnicode:
                    using (var eml = new MemoryStream())
                    {
                        ToMime().WriteTo(eml);
                        eml.Position = 0;
                        MsgKit.Converter.ConvertEmlToMsg(eml, stream);
                    }
                    break;
                case MailMessageSaveType.MHtmlFormat:
                    ToMht().WriteTo(stream);
                    break;
                default:
                    ToMime().WriteTo(stream);
                    break;
            }
        }

        /// <summary>
        /// Reads a stream from its position to its end; a seekable stream left at its end (just
        /// written to) is read from its start.
        /// </summary>
        internal static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek && stream.Position >= stream.Length)
            {
                stream.Position = 0;
            }
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static MailMessage FromMime(MimeMessage mime)
        {
            var message = new MailMessage
            {
                source = mime,
                Subject = mime.Subject,
                MessageId = mime.MessageId,
                From = mime.From.Mailboxes.Select(MailAddress.FromMailbox).FirstOrDefault(),
                Date = mime.Date.UtcDateTime,
                Priority = mime.Importance == MessageImportance.High || mime.XPriority < XMessagePriority.Normal ? MailPriority.High
                    : mime.Importance == MessageImportance.Low || mime.XPriority > XMessagePriority.Normal ? MailPriority.Low : MailPriority.Normal
            };
            message.To.AddRange(mime.To.Mailboxes.Select(MailAddress.FromMailbox));
            message.CC.AddRange(mime.Cc.Mailboxes.Select(MailAddress.FromMailbox));
            message.AddParts(mime.Body, false);
            message.Body ??= message.HtmlBody == null ? "" : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(message.HtmlBody, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " ")).Trim();
            return message;
        }

        /// <summary>
        /// Sorts the parts: the first plain and html text parts that are no attachment are the
        /// bodies, other parts of a multipart/related or with a Content-Id are linked resources,
        /// the rest (embedded messages too) attachments.
        /// </summary>
        private void AddParts(MimeEntity entity, bool related)
        {
            switch (entity)
            {
                case Multipart multipart:
                    var root = (multipart as MultipartRelated)?.Root;
                    foreach (var child in multipart)
                    {
                        AddParts(child, related || root != null && child != root);
                    }
                    break;
                case MessagePart mp:
                    using (var ms = new MemoryStream())
                    {
                        mp.Message.WriteTo(ms);
                        Attachments.Add(new Attachment(mp.ContentDisposition?.FileName ?? mp.ContentType.Name ?? mp.Message.Subject ?? "", ms.ToArray(), mp.ContentType.MimeType, mp.ContentDisposition?.Disposition));
                    }
                    break;
                case MimePart part:
                    bool isAttachment = part.IsAttachment;
                    if (!isAttachment && part.FileName == null && part is TextPart text && (text.IsPlain && Body == null || text.IsHtml && HtmlBody == null))
                    {
                        if (text.IsHtml)
                        {
                            HtmlBody = text.Text;
                        }
                        else
                        {
                            Body = text.Text;
                        }
                        break;
                    }
                    byte[] data;
                    using (var ms = new MemoryStream())
                    {
                        part.Content?.DecodeTo(ms);
                        data = ms.ToArray();
                    }
                    if (!isAttachment && (related || part.ContentId != null))
                    {
                        LinkedResources.Add(new LinkedResource(data, part.ContentType.MimeType, part.FileName, part.ContentId, part.ContentLocation));
                    }
                    else
                    {
                        Attachments.Add(new Attachment(part.FileName ?? "", data, part.ContentType.MimeType, part.ContentDisposition?.Disposition));
                    }
                    break;
            }
        }

        private static MailMessage FromMsg(Stream stream)
        {
            using (var msg = new Msg.Storage.Message(stream, FileAccess.Read, true))
            {
                var message = new MailMessage
                {
                    Subject = msg.Subject,
                    Body = msg.BodyText,
                    HtmlBody = msg.BodyHtml,
                    MessageId = msg.Id?.Trim().Trim('<', '>'),
                    Date = msg.SentOn?.UtcDateTime ?? DateTime.MinValue,
                    MapiCreationTime = msg.CreationTime,
                    Priority = msg.Importance == Msg.MessageImportance.High ? MailPriority.High : msg.Importance == Msg.MessageImportance.Low ? MailPriority.Low : MailPriority.Normal
                };
                if (!string.IsNullOrEmpty(msg.Sender?.Email))
                {
                    message.From = new MailAddress(msg.Sender.Email, msg.Sender.DisplayName);
                }
                foreach (var r in msg.Recipients)
                {
                    (r.Type == Msg.RecipientType.To ? message.To : r.Type == Msg.RecipientType.Cc ? message.CC : null)?.Add(new MailAddress(r.Email ?? "", r.DisplayName));
                }
                foreach (var a in msg.Attachments)
                {
                    if (a is Msg.Storage.Attachment at)
                    {
                        string type = at.MimeType ?? MimeTypes.GetMimeType(at.FileName ?? "");
                        if (at.IsInline && !string.IsNullOrEmpty(at.ContentId))
                        {
                            message.LinkedResources.Add(new LinkedResource(at.Data, type, at.FileName, at.ContentId, null));
                        }
                        else
                        {
                            message.Attachments.Add(new Attachment(at.FileName ?? "", at.Data, type, at.IsInline ? "inline" : "attachment"));
                        }
                    }
                    else if (a is Msg.Storage.Message embedded)
                    {
                        using (var ms = new MemoryStream())
                        {
                            embedded.Save(ms);
                            message.Attachments.Add(new Attachment(embedded.FileName ?? "", ms.ToArray(), "application/vnd.ms-outlook", "attachment"));
                        }
                    }
                }
                message.Body ??= "";
                return message;
            }
        }

        /// <summary>A MIME message holding this message's header fields.</summary>
        private MimeMessage NewMime()
        {
            var mime = new MimeMessage();
            if (From != null)
            {
                mime.From.Add(From.ToMailbox());
            }
            mime.To.AddRange(To.Select(a => a.ToMailbox()));
            mime.Cc.AddRange(CC.Select(a => a.ToMailbox()));
            mime.Subject = Subject ?? "";
            if (Date != DateTime.MinValue)
            {
                mime.Date = Date;
            }
            if (!string.IsNullOrEmpty(MessageId))
            {
                mime.MessageId = MessageId;
            }
            mime.Importance = Priority == MailPriority.High ? MessageImportance.High : Priority == MailPriority.Low ? MessageImportance.Low : MessageImportance.Normal;
            return mime;
        }

        internal MimeMessage ToMime()
        {
            // A message loaded from EML is returned in its loaded MIME form. Changes made to its
            // subject, addresses, bodies or attachments after loading are therefore not written.
            // Aspose.Email saves the fields as they are set.
            if (source != null)
            {
                return source;
            }
            var mime = NewMime();
            var builder = new BodyBuilder { TextBody = Body, HtmlBody = HtmlBody };
            foreach (var view in AlternateViews)
            {
                if (view.ContentType.MediaType == "text/html")
                {
                    builder.HtmlBody ??= view.Content;
                }
                else
                {
                    builder.TextBody ??= view.Content;
                }
                view.LinkedResources.ForEach(r => r.AddTo(builder));
            }
            LinkedResources.ForEach(r => r.AddTo(builder));
            foreach (var a in Attachments)
            {
                builder.Attachments.Add(a.Name, a.Data, MimeKit.ContentType.Parse(a.ContentType.MediaType));
            }
            mime.Body = builder.ToMessageBody();
            return mime;
        }

        /// <summary>MHTML: the header fields and the body as one HTML page, with its linked resources.</summary>
        private MimeMessage ToMht()
        {
            var mime = NewMime();
            string E(string s) => WebUtility.HtmlEncode(s ?? "");
            string header = $"<div>From: {E(From?.ToString())}<br>Sent: {(Date == DateTime.MinValue ? "" : Date.ToLocalTime().ToString("f"))}<br>To: {E(string.Join("; ", To))}<br>"
                + (CC.Count > 0 ? $"Cc: {E(string.Join("; ", CC))}<br>" : "") + $"Subject: {E(Subject)}</div><hr>";
            var builder = new BodyBuilder { HtmlBody = header + (HtmlBody ?? "<pre>" + E(Body) + "</pre>") };
            LinkedResources.ForEach(r => r.AddTo(builder));
            mime.Body = builder.ToMessageBody();
            return mime;
        }
    }

    /// <summary>The header fields of a stored message, read without its body.</summary>
    internal sealed class MessageSummary
    {
        internal MessageSummary(Stream stream)
        {
            var headers = HeaderList.Load(stream);
            Subject = headers[HeaderId.Subject];
            MessageId = headers[HeaderId.MessageId]?.Trim().Trim('<', '>');
            From = MailAddressCollection.Parse(headers[HeaderId.From]).FirstOrDefault();
            To = MailAddressCollection.Parse(headers[HeaderId.To]);
            CC = MailAddressCollection.Parse(headers[HeaderId.Cc]);
            Date = DateUtils.TryParse(headers[HeaderId.Date] ?? "", out var d) ? d.UtcDateTime : DateTime.MinValue;
        }

        internal string Subject, MessageId;
        internal MailAddress From;
        internal MailAddressCollection To, CC;
        internal DateTime Date;
    }
}
