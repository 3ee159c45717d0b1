// Stand-in for the paid Aspose.Email library: the MAPI view of a message (a .msg file or a message of a personal store).
namespace Aspose.Email.Mapi
{
    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 0x1
    }

    public static class MapiPropertyTag
    {
        public const long PR_CREATION_TIME = 0x30070040;
    }

    public class MailConversionOptions
    {
    }

    public class MapiMessage : IDisposable
    {
        internal MapiMessage(MailMessage message, MapiMessageFlags flags)
        {
            Message = message;
            Flags = flags;
        }

        internal MailMessage Message { get; }
        public MapiMessageFlags Flags { get; private set; }
        /// <summary>Attachments and inline (linked) parts alike.</summary>
        public List<AttachmentBase> Attachments => Message.Attachments.Concat<AttachmentBase>(Message.LinkedResources).ToList();

        public static MapiMessage Load(string fileName) => new MapiMessage(MailMessage.Load(fileName), 0);

        /// <summary>Known: PR_CREATION_TIME (kept by .msg files). Other tags, or a missing value, give null.</summary>
        public DateTime? GetPropertyDateTime(long tag) => tag == MapiPropertyTag.PR_CREATION_TIME ? Message.MapiCreationTime?.UtcDateTime : null;

        public void SetMessageFlags(MapiMessageFlags flags) => Flags = flags;

        public MailMessage ToMailMessage(MailConversionOptions options) => Message;

        public void Dispose()
        {
        }
    }
}
