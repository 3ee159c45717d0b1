// Stand-in for the paid Aspose.Email library: the web-service mail client, over a mailbox kept as a folder tree on this machine.
// Rule: the mailbox root is Path.Combine(R, X), where R is the environment variable CE_EWS_ROOT
// (default: the system temp folder) and X is the host of an http(s) url, the local path of a
// file: url, or else the url itself taken as a folder path (an absolute path stands alone). The root
// must exist. Folders are directories (the Inbox is "Inbox", deleted items go to "Deleted Items"),
// messages are "*.eml" files, a message's UniqueUri is its file path, and an empty file
// "<message>.eml.read" beside it marks it read. Credentials, impersonation and proxy are accepted
// as given: the mailbox is the one named by the url.
using System.Net;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Clients
{
    /// <summary>Hands out OAuth access tokens.</summary>
    public interface ITokenProvider
    {
        string GetAccessToken();
    }

    public class OAuthNetworkCredential : NetworkCredential
    {
        public OAuthNetworkCredential(ITokenProvider tokenProvider) => TokenProvider = tokenProvider;

        public ITokenProvider TokenProvider { get; }
    }
}

namespace Aspose.Email.Clients.Exchange
{
    public class ExchangeMailboxInfo
    {
        internal ExchangeMailboxInfo(string root)
        {
            RootUri = root;
            InboxUri = Path.Combine(root, "Inbox");
            DraftsUri = Path.Combine(root, "Drafts");
            CalendarUri = Path.Combine(root, "Calendar");
            ContactsUri = Path.Combine(root, "Contacts");
            TasksUri = Path.Combine(root, "Tasks");
            JournalUri = Path.Combine(root, "Journal");
        }

        public string RootUri { get; }
        public string InboxUri { get; }
        public string DraftsUri { get; }
        public string CalendarUri { get; }
        public string ContactsUri { get; }
        public string TasksUri { get; }
        public string JournalUri { get; }
    }

    public class ExchangeFolderInfo
    {
        internal ExchangeFolderInfo(string path)
        {
            Uri = path;
            DisplayName = Path.GetFileName(path);
            ChildFolderCount = Directory.GetDirectories(path).Length;
        }

        public string Uri { get; }
        public string DisplayName { get; }
        public int ChildFolderCount { get; }
    }

    public class ExchangeFolderInfoCollection : List<ExchangeFolderInfo>
    {
    }

    public class ExchangeMessageInfo
    {
        internal ExchangeMessageInfo(string path)
        {
            using (var s = File.OpenRead(path))
            {
                var summary = new MessageSummary(s);
                Subject = summary.Subject;
                MessageId = summary.MessageId;
                From = summary.From;
                To = summary.To;
                CC = summary.CC;
                Date = summary.Date == DateTime.MinValue ? File.GetLastWriteTimeUtc(path) : summary.Date;
                Size = (int)s.Length;
            }
            UniqueUri = path;
        }

        public string UniqueUri { get; }
        public string MessageId { get; }
        public string Subject { get; }
        public MailAddress From { get; }
        public MailAddressCollection To { get; }
        public MailAddressCollection CC { get; }
        /// <summary>The Date header in UTC, or the file's time when the message has none.</summary>
        public DateTime Date { get; }
        public int Size { get; }
    }

    [Flags]
    public enum ExchangeMessageFlag
    {
        Seen = 0x1
    }

    public class ExchangeQueryBuilder
    {
        private readonly MailQuery query = new MailQuery();

        public ExchangeQueryBuilder()
        {
            InternalDate = new DateComparisonField(query);
            MessageId = new StringComparisonField(query);
        }

        /// <summary>The message's date (see ExchangeMessageInfo.Date).</summary>
        public DateComparisonField InternalDate { get; }
        public StringComparisonField MessageId { get; }

        public void HasNoFlags(ExchangeMessageFlag flags) => query.UnreadOnly |= flags.HasFlag(ExchangeMessageFlag.Seen);

        public MailQuery GetQuery() => query;
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public enum DeletionType
    {
        HardDelete,
        MoveToDeletedItems
    }

    public class DeletionOptions
    {
        public DeletionOptions(DeletionType deletionType) => DeletionType = deletionType;

        public DeletionType DeletionType { get; }
    }

    public enum ExchangeListMessagesOptions
    {
        None
    }

    public enum ItemChoice
    {
        SmtpAddress
    }

    public interface IEWSClient : IDisposable
    {
        IWebProxy Proxy { get; set; }
        void ImpersonateUser(ItemChoice itemChoice, string itemValue);
        ExchangeMailboxInfo GetMailboxInfo();
        ExchangeMailboxInfo GetMailboxInfo(string mailboxAddress);
        List<ExchangeMessageInfo> ListMessages(string folderUri);
        List<ExchangeMessageInfo> ListMessages(string folderUri, MailQuery query);
        List<ExchangeMessageInfo> ListMessages(string folderUri, int pageSize, ExchangeListMessagesOptions options);
        /// <summary>The first pageSize matches, oldest first; recursive searches the subfolders too.</summary>
        List<ExchangeMessageInfo> ListMessages(string folderUri, int pageSize, MailQuery query, bool recursive);
        ExchangeFolderInfoCollection ListSubFolders(string folderUri);
        bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folderInfo);
        ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);
        void DeleteFolder(string folderUri);
        MailMessage FetchMessage(string uniqueUri);
        /// <summary>Returns the item's new UniqueUri.</summary>
        string MoveItem(string uniqueUri, string destinationFolderUri);
        void SetReadFlag(string uniqueUri, bool isRead = true);
        void DeleteItem(string uniqueUri, DeletionOptions options);
    }

    public static class EWSClient
    {
        public static IEWSClient GetEWSClient(string mailboxUri, NetworkCredential credentials)
        {
            string root = Environment.GetEnvironmentVariable("CE_EWS_ROOT");
            root = string.IsNullOrEmpty(root) ? Path.GetTempPath() : root;
            string name = mailboxUri;
            if (Uri.TryCreate(mailboxUri, UriKind.Absolute, out var uri))
            {
                name = uri.IsFile ? uri.LocalPath : uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri.Host : mailboxUri;
            }
            string path = Path.GetFullPath(Path.Combine(root, name));
            if (!Directory.Exists(path))
            {
                throw new Exception($"The mailbox '{mailboxUri}' cannot be reached: folder '{path}' does not exist.");
            }
            return new FolderClient(path);
        }

        private sealed class FolderClient : IEWSClient
        {
            private const string ReadMark = ".read";
            private readonly string root;

            internal FolderClient(string root) => this.root = root;

            public IWebProxy Proxy { get; set; }

            public void ImpersonateUser(ItemChoice itemChoice, string itemValue)
            {
            }

            public ExchangeMailboxInfo GetMailboxInfo()
            {
                if (!Directory.Exists(root))
                {
                    throw new Exception($"Mailbox information can not be read: '{root}' does not exist.");
                }
                var info = new ExchangeMailboxInfo(root);
                Directory.CreateDirectory(info.InboxUri);
                return info;
            }

            /// <summary>
            /// The address is ignored in this stub, so the url's mailbox is always described.
            /// Aspose.Email instead returns the information of the mailbox named by mailboxAddress.
            /// </summary>
            public ExchangeMailboxInfo GetMailboxInfo(string mailboxAddress) => GetMailboxInfo();

            public List<ExchangeMessageInfo> ListMessages(string folderUri) => ListMessages(folderUri, int.MaxValue, null, false);

            public List<ExchangeMessageInfo> ListMessages(string folderUri, MailQuery query) => ListMessages(folderUri, int.MaxValue, query, false);

            public List<ExchangeMessageInfo> ListMessages(string folderUri, int pageSize, ExchangeListMessagesOptions options) => ListMessages(folderUri, pageSize, null, false);

            public List<ExchangeMessageInfo> ListMessages(string folderUri, int pageSize, MailQuery query, bool recursive)
            {
                return Directory.EnumerateFiles(Folder(folderUri), "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new ExchangeMessageInfo(f))
                    .Where(m => query == null || query.Matches(m.Date, m.MessageId, File.Exists(m.UniqueUri + ReadMark)))
                    .OrderBy(m => m.Date).ThenBy(m => m.UniqueUri, StringComparer.Ordinal)
                    .Take(pageSize).ToList();
            }

            public ExchangeFolderInfoCollection ListSubFolders(string folderUri)
            {
                var list = new ExchangeFolderInfoCollection();
                list.AddRange(Directory.GetDirectories(Folder(folderUri)).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).Select(d => new ExchangeFolderInfo(d)));
                return list;
            }

            /// <summary>Folder names compare without regard to case.</summary>
            public bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folderInfo)
            {
                string dir = Directory.GetDirectories(Folder(parentFolderUri)).FirstOrDefault(d => string.Equals(Path.GetFileName(d), folderName, StringComparison.OrdinalIgnoreCase));
                folderInfo = dir == null ? null : new ExchangeFolderInfo(dir);
                return dir != null;
            }

            public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName)
            {
                return new ExchangeFolderInfo(Directory.CreateDirectory(Path.Combine(Folder(parentFolderUri), folderName)).FullName);
            }

            public void DeleteFolder(string folderUri) => Directory.Delete(Folder(folderUri), true);

            public MailMessage FetchMessage(string uniqueUri) => MailMessage.Load(Item(uniqueUri), new EmlLoadOptions());

            public string MoveItem(string uniqueUri, string destinationFolderUri)
            {
                string target = Path.Combine(Folder(destinationFolderUri), Path.GetFileName(Item(uniqueUri)));
                if (Path.GetFullPath(target) == Path.GetFullPath(uniqueUri))
                {
                    return uniqueUri;
                }
                while (File.Exists(target))
                {
                    target = Path.Combine(destinationFolderUri, Guid.NewGuid().ToString("N") + ".eml");
                }
                File.Move(uniqueUri, target);
                if (File.Exists(uniqueUri + ReadMark))
                {
                    File.Move(uniqueUri + ReadMark, target + ReadMark);
                }
                return target;
            }

            public void SetReadFlag(string uniqueUri, bool isRead = true)
            {
                Item(uniqueUri);
                if (isRead)
                {
                    File.WriteAllBytes(uniqueUri + ReadMark, Array.Empty<byte>());
                }
                else
                {
                    File.Delete(uniqueUri + ReadMark);
                }
            }

            public void DeleteItem(string uniqueUri, DeletionOptions options)
            {
                if (options.DeletionType == DeletionType.MoveToDeletedItems)
                {
                    MoveItem(uniqueUri, Directory.CreateDirectory(Path.Combine(root, "Deleted Items")).FullName);
                    return;
                }
                File.Delete(Item(uniqueUri));
                File.Delete(uniqueUri + ReadMark);
            }

            /// <summary>
            /// This stub holds no connection, so Dispose does nothing. The Aspose.Email client
            /// releases its service connection here.
            /// </summary>
            public void Dispose()
            {
            }

            private static string Item(string uniqueUri)
            {
                return File.Exists(uniqueUri) ? uniqueUri : throw new Exception($"ErrorItemNotFound: the item '{uniqueUri}' was not found in the store.");
            }

            private static string Folder(string folderUri)
            {
                return Directory.Exists(folderUri) ? folderUri : throw new Exception($"ErrorFolderNotFound: the folder '{folderUri}' was not found in the store.");
            }
        }
    }
}
