/*
 * Kinds of mail pattern criteria. The values are not contiguous: no member has 5, and BodyHtml =
 * 14 comes after Script. Members that share a name with FilePatternTypes have different numbers,
 * for example PdfProtected is 6 here and 7 there, so values cannot be cast between the two enums.
 */
using System.ComponentModel;

namespace CEImport.Settings
{
    //-------------------------------------------------------------------------
    /// <summary>
    /// Mail patttern enumeration
    /// </summary>
    //-------------------------------------------------------------------------
    public enum MailPatternTypes
    {
        [Description("All - Patterns are ignored")]
        All = 0,
        From = 1,
        To = 2,
        Subject = 3,
        Body = 4,
        /// <summary>
        /// No member uses the value 5.
        /// </summary>
        [Description("PDF - Protected")]
        PdfProtected = 6,
        [Description("PDF - Signed")]
        PdfSigned = 7,
        [Description("PDF - Image + Text")]
        PdfText = 8,
        [Description("Locator")]
        Locator = 9,
        [Description("Attachment Count Include")]
        AttCountInclude = 10,
        [Description("Attachment Count Exclude")]
        AttCountExclude = 11,
        [Description("Mail folder")]
        MailFolder = 12,
        [Description("Script")]
        Script = 13,
        /// <summary>
        /// BodyHtml has no Description attribute.
        /// </summary>
        BodyHtml = 14,
        [Description("Batch Import Field")]
        BatchImportField = 15
    }
}
