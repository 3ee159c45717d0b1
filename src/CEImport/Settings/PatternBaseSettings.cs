/*
 * Defines PDF traits and rule pattern kinds, with Description text shown for some of the members.
 */
namespace CEImport.Settings;

using System.ComponentModel;

public enum PatternTypePdfTypes { Signed, Protected, Text }

public enum RulePatternTypes {
  [Description("All - Patterns are ignored")] All,
  From,
  To,
  Subject,
  Body,
  /// <summary>
  /// Value 5 is skipped: From to Body are 1 to 4, this member is 6, and later members count up to
  /// DatePeriod at 22.
  /// </summary>
  [Description("PDF - Protected")] PdfProtected = 6,
  [Description("PDF - Signed")] PdfSigned,
  [Description("PDF - Image + Text")] PdfText,
  [Description("Locator")] Locator,
  [Description("Attachment Count Include")] AttCountInclude,
  [Description("Attachment Count Exclude")] AttCountExclude,
  [Description("Mail folder")] MailFolder,
  [Description("Script")] Script,
  BodyHtml,
  [Description("Batch Import Field")] BatchImportField,
  FileName,
  FolderName,
  ParentFolderLvl1,
  ParentFolderLvl2,
  ParentFolderLvl3,
  FileExtension,
  DatePeriod
}
