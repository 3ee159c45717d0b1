/*
 * Pairs an Aspose PST MessageInfo with a mail folder string, both settable after construction.
 */
using Aspose.Email.Storage.Pst;

namespace CEImport.BaseConnectors;

public class PstMessageInfoExt(string mailFolder, MessageInfo info) {
  public string MailFolder { get; set; } = mailFolder;
  public MessageInfo Info { get; set; } = info;
}
