/*
 * Orders in which the mail body, attachments and embedded messages are imported, or none of them.
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum MailImportContentStructures {
  [Description("Attachments only")] Attachments,
  [Description("Body first then attachments then embedded msg")] BodyAndAttachments,
  [Description("Attachments first then embedded msg then body")] AttachmentsAndBody,
  [Description("Body only")] Body,
  [Description("None")] None,
  /// <summary>
  /// Value 5 by position, so it does not sit next to AttachmentsAndBody at 2.
  /// </summary>
  [Description("Attachments first then body then embedded msg")] AttachmentsAndBodyAndMsg
}
