/*
 * Kinds of file pattern criteria, with explicit values 0 to 12. Only some members carry a
 * Description attribute, so members such as FileName have no description text.
 */
using System.ComponentModel;

namespace CEImport.Settings
{
    public enum FilePatternTypes
    {
        /// <summary>
        /// As the zero value, All is also what an unset field of this type holds.
        /// </summary>
        [Description("All - Patterns are ignored")]
        All = 0,

        FileName = 1,

        FolderName = 2,

        ParentFolderLvl1 = 3,

        ParentFolderLvl2 = 4,

        ParentFolderLvl3 = 5,

        FileExtension = 6,

        [Description("PDF - Protected")]
        PdfProtected = 7,

        [Description("PDF - Signed")]
        PdfSigned = 8,

        [Description("PDF - Image + Text")]
        PdfText = 9,

        [Description("Locator")]
        Locator = 10,

        [Description("Batch Import Field")]
        BatchImportField = 11,

        [Description("Script")]
        Script = 12
    }
}
