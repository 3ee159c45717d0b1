/*
 * Choices for handling an embedded message file, each with display text in its Description
 * attribute.
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum EmbeddedMessageHandling {
  [Description("Parse the message file")] Parse,
  [Description("Import message file as attachment")] ImportAsMessage,
  [Description("Ignore the message file")] Ignore,
  [Description("Raise error")] Error
}
