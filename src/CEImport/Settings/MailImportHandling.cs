/*
 * Whether mail content is extracted (0) or not extracted (1).
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum MailImportHandling {
  [Description("Extract mail content")] Extract, 
  [Description("No content extraction")] NoExtraction 
}
