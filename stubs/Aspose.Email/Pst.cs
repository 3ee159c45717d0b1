// Stand-in for the paid Aspose.Email library: a personal store (PST) kept as a zip file.
// The zip's folders are the mail folders (the root folder is named after the file), each "*.eml"
// entry directly in a folder is a message, and an entry "<message>.eml.read" marks that message read.
// A message's EntryId is the UTF-8 name of its entry. Changes are written when the store is disposed.
using System.IO.Compression;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorage : IDisposable
    {
        internal const string ReadMark = ".read";
        internal readonly ZipArchive Zip;

        private PersonalStorage(ZipArchive zip, string name)
        {
            Zip = zip;
            RootFolder = new FolderInfo(this, "", name);
        }

        public FolderInfo RootFolder { get; }

        public static PersonalStorage FromFile(string fileName)
        {
            var fs = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite);
            // A real Outlook PST file is not a zip archive, so the ZipArchive constructor throws
            // InvalidDataException for it here, whereas Aspose.Email opens the PST format itself;
            // the catch closes the file stream before rethrowing.
            try
            {
                return new PersonalStorage(new ZipArchive(fs, ZipArchiveMode.Update), Path.GetFileNameWithoutExtension(fileName));
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            var entry = Entry(messageInfo.EntryId);
            using (var s = entry.Open())
            {
                return new MapiMessage(MailMessage.Load(s, new EmlLoadOptions()), IsRead(entry.FullName) ? MapiMessageFlags.MSGFLAG_READ : 0);
            }
        }

        public void MoveItem(MessageInfo item, FolderInfo destinationFolder)
        {
            var entry = Entry(item.EntryId);
            bool read = IsRead(entry.FullName);
            byte[] data;
            using (var s = entry.Open())
            {
                data = MailMessage.ReadAll(s);
            }
            Delete(entry);
            string name = destinationFolder.Prefix + Path.GetFileName(entry.FullName);
            while (Zip.GetEntry(name) != null)
            {
                name = destinationFolder.Prefix + Guid.NewGuid().ToString("N") + ".eml";
            }
            Write(name, data, read);
        }

        public void Dispose() => Zip.Dispose();

        internal bool IsRead(string entryName) => Zip.GetEntry(entryName + ReadMark) != null;

        internal ZipArchiveEntry Entry(byte[] entryId) => Zip.GetEntry(Encoding.UTF8.GetString(entryId)) ?? throw new Exception("The item was not found in the personal store.");

        internal void Delete(ZipArchiveEntry entry)
        {
            Zip.GetEntry(entry.FullName + ReadMark)?.Delete();
            entry.Delete();
        }

        internal void Write(string name, byte[] data, bool read)
        {
            using (var s = Zip.CreateEntry(name).Open())
            {
                s.Write(data);
            }
            if (read)
            {
                Zip.CreateEntry(name + ReadMark);
            }
        }
    }

    public class FolderInfo
    {
        private readonly PersonalStorage store;
        /// <summary>The entry-name prefix of the folder: "" for the root, else "A/B/".</summary>
        internal readonly string Prefix;

        internal FolderInfo(PersonalStorage store, string prefix, string displayName)
        {
            this.store = store;
            Prefix = prefix;
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public bool HasSubFolders => GetSubFolders().Count > 0;

        public List<FolderInfo> GetSubFolders()
        {
            return store.Zip.Entries.Select(e => e.FullName)
                .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.IndexOf('/', Prefix.Length) > Prefix.Length)
                .Select(n => n.Substring(Prefix.Length, n.IndexOf('/', Prefix.Length) - Prefix.Length))
                .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new FolderInfo(store, Prefix + n + "/", n)).ToList();
        }

        public IEnumerable<MessageInfo> EnumerateMessages()
        {
            return store.Zip.Entries
                .Where(e => e.FullName.StartsWith(Prefix, StringComparison.Ordinal) && e.FullName.IndexOf('/', Prefix.Length) < 0 && e.FullName.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                .ToList().Select(e => new MessageInfo(e, store.IsRead(e.FullName)));
        }

        public List<MessageInfo> GetContents() => EnumerateMessages().ToList();

        public List<MessageInfo> GetContents(MailQuery query) => EnumerateMessages().Where(m => query.Matches(m.Summary.Date, m.Summary.MessageId, m.IsRead)).ToList();

        public void DeleteChildItem(byte[] entryId) => store.Delete(store.Entry(entryId));

        /// <summary>Adds the message as a new entry keeping its read flag; returns the new entry's id string.</summary>
        public string AddMessage(MapiMessage message)
        {
            string name = Prefix + Guid.NewGuid().ToString("N") + ".eml";
            using (var ms = new MemoryStream())
            {
                message.Message.ToMime().WriteTo(ms);
                store.Write(name, ms.ToArray(), message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ));
            }
            return Convert.ToHexString(Encoding.UTF8.GetBytes(name));
        }
    }

    public class MessageInfo
    {
        internal MessageInfo(ZipArchiveEntry entry, bool isRead)
        {
            using (var s = entry.Open())
            {
                Summary = new MessageSummary(s);
            }
            IsRead = isRead;
            EntryId = Encoding.UTF8.GetBytes(entry.FullName);
        }

        internal MessageSummary Summary { get; }
        internal bool IsRead { get; }
        public byte[] EntryId { get; }
        public string EntryIdString => Convert.ToHexString(EntryId);
        public string Subject => Summary.Subject;
        public string SenderRepresentativeName => Summary.From == null ? "" : Summary.From.DisplayName.Length > 0 ? Summary.From.DisplayName : Summary.From.Address;
        public string DisplayTo => Display(Summary.To);
        public string DisplayCC => Display(Summary.CC);

        private static string Display(MailAddressCollection list) => string.Join("; ", list.Select(a => a.DisplayName.Length > 0 ? a.DisplayName : a.Address));
    }
}
