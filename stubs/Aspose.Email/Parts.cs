// Stand-in for the paid Aspose.Email library: addresses, attachments, linked resources and views of a mail message.
using System.Text;
using MimeKit;

namespace Aspose.Email
{
    public class MailAddress
    {
        /// <summary>Takes "a@b" or "Name &lt;a@b&gt;".</summary>
        public MailAddress(string address)
        {
            if (MailboxAddress.TryParse(address ?? "", out var mailbox))
            {
                Address = mailbox.Address;
                DisplayName = mailbox.Name ?? "";
            }
            else
            {
                Address = (address ?? "").Trim();
                DisplayName = "";
            }
        }

        internal MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName ?? "";
        }

        public string Address { get; }
        public string DisplayName { get; }
        /// <summary>The part of the address before the '@'.</summary>
        public string User => Address.Contains('@') ? Address.Substring(0, Address.LastIndexOf('@')) : Address;

        public override string ToString() => DisplayName.Length == 0 ? Address : $"\"{DisplayName}\" <{Address}>";

        public static implicit operator MailAddress(string address) => address == null ? null : new MailAddress(address);

        internal static MailAddress FromMailbox(MailboxAddress mailbox) => new MailAddress(mailbox.Address, mailbox.Name);

        internal MailboxAddress ToMailbox() => new MailboxAddress(DisplayName, Address);
    }

    public class MailAddressCollection : List<MailAddress>
    {
        /// <summary>Takes a list of addresses separated by ',' or ';'.</summary>
        public static implicit operator MailAddressCollection(string addresses) => Parse(addresses);

        internal static MailAddressCollection Parse(string addresses)
        {
            var list = new MailAddressCollection();
            if (string.IsNullOrWhiteSpace(addresses))
            {
                return list;
            }
            if (InternetAddressList.TryParse(addresses.Replace(';', ','), out var parsed))
            {
                list.AddRange(parsed.Mailboxes.Select(MailAddress.FromMailbox));
            }
            else
            {
                list.AddRange(addresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a => new MailAddress(a)));
            }
            return list;
        }
    }

    public class ContentType
    {
        internal ContentType(string mediaType, string name)
        {
            MediaType = mediaType.ToLowerInvariant();
            Name = name;
        }

        public string MediaType { get; }
        public string Name { get; }
    }

    public class ContentDisposition
    {
        internal ContentDisposition(string dispositionType) => DispositionType = dispositionType;

        /// <summary>"attachment" or "inline".</summary>
        public string DispositionType { get; }
    }

    /// <summary>A part of a message held as its decoded content.</summary>
    public abstract class AttachmentBase
    {
        internal byte[] Data;

        public ContentType ContentType { get; internal set; }

        public void Save(string fileName) => File.WriteAllBytes(fileName, Data);

        public void Save(Stream stream) => stream.Write(Data);
    }

    public class Attachment : AttachmentBase, IDisposable
    {
        public Attachment(Stream contentStream, string name, string mediaType)
            : this(name, MailMessage.ReadAll(contentStream), mediaType, "attachment")
        {
        }

        internal Attachment(string name, byte[] data, string mediaType, string disposition)
        {
            Name = name;
            Data = data;
            ContentType = new ContentType(mediaType, name);
            ContentDisposition = disposition == null ? null : new ContentDisposition(disposition);
        }

        public string Name { get; }
        /// <summary>Null when the part has no Content-Disposition.</summary>
        public ContentDisposition ContentDisposition { get; }

        /// <summary>
        /// Dispose only replaces the held data with an empty array, so a later Save writes nothing.
        /// In Aspose.Email, disposing an attachment releases its content stream.
        /// </summary>
        public void Dispose() => Data = Array.Empty<byte>();
    }

    public class LinkedResource : AttachmentBase
    {
        public LinkedResource(string fileName, string mediaType)
            : this(File.ReadAllBytes(fileName), mediaType, Path.GetFileName(fileName), null, null)
        {
        }

        internal LinkedResource(byte[] data, string mediaType, string name, string contentId, Uri contentLink)
        {
            Data = data;
            ContentType = new ContentType(mediaType, name);
            ContentId = contentId;
            ContentLink = contentLink;
        }

        public string ContentId { get; set; }
        /// <summary>The Content-Location of the part, if any.</summary>
        public Uri ContentLink { get; }

        internal void AddTo(BodyBuilder builder)
        {
            var part = builder.LinkedResources.Add(ContentType.Name ?? ContentId ?? "resource", Data, MimeKit.ContentType.Parse(ContentType.MediaType));
            part.ContentId = string.IsNullOrEmpty(ContentId) ? MimeKit.Utils.MimeUtils.GenerateMessageId() : ContentId;
            part.ContentLocation = ContentLink;
        }
    }

    public class AlternateView : AttachmentBase
    {
        private AlternateView(string content, Encoding encoding, string mediaType)
        {
            Content = content ?? "";
            Data = (encoding ?? Encoding.UTF8).GetBytes(Content);
            ContentType = new ContentType(mediaType, null);
        }

        internal string Content { get; }
        public List<LinkedResource> LinkedResources { get; } = new List<LinkedResource>();

        public static AlternateView CreateAlternateViewFromString(string content, Encoding contentEncoding, string mediaType) => new AlternateView(content, contentEncoding, mediaType);
    }
}
