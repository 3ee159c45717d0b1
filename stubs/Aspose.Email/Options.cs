// Stand-in for the paid Aspose.Email library: load and save options, and the licence, which is always refused.
namespace Aspose.Email
{
    public abstract class LoadOptions
    {
    }

    public class EmlLoadOptions : LoadOptions
    {
    }

    public class MsgLoadOptions : LoadOptions
    {
    }

    public enum MailMessageSaveType
    {
        EmlFormat,
        OutlookMessageFormatUnicode,
        MHtmlFormat
    }

    /// <summary>The save type picks the written format (see MailMessage.Save).</summary>
    public abstract class SaveOptions
    {
        protected SaveOptions(MailMessageSaveType saveType) => MailMessageSaveType = saveType;

        public MailMessageSaveType MailMessageSaveType { get; set; }

        public static SaveOptions DefaultEml => new EmlSaveOptions(MailMessageSaveType.EmlFormat);
        public static SaveOptions DefaultMsgUnicode => new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
    }

    /// <summary>A message loaded from EML is written back as loaded, signed and embedded parts included.</summary>
    public class EmlSaveOptions : SaveOptions
    {
        public EmlSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }

        public bool PreserveSignedContent { get; set; }
        public bool PreserveEmbeddedMessageFormat { get; set; }
    }

    public class MsgSaveOptions : SaveOptions
    {
        public MsgSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }

        public bool PreserveOriginalDates { get; set; }
        public bool PreserveSignature { get; set; }
    }

    public abstract class HtmlSaveOptions : SaveOptions
    {
        protected HtmlSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }
    }

    public class MhtSaveOptions : HtmlSaveOptions
    {
        public MhtSaveOptions() : base(MailMessageSaveType.MHtmlFormat)
        {
        }

        public bool PreserveOriginalBoundaries { get; set; }
        public bool PreserveOriginalDate { get; set; }
    }

    /// <summary>No licence can be had for the stand-in: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException($"The licence '{licenseName}' is not valid.");
        }
    }
}
