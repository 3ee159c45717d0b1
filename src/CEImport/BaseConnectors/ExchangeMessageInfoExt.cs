/*
 * Pairs an Exchange message summary with the name and URI of the mail folder it was listed from.
 */
using Aspose.Email.Clients.Exchange;
namespace CEImport.BaseConnectors
{
    public class ExchangeMessageInfoExt
    {
        public ExchangeMessageInfoExt(string mailFolder, string mailFolderUri, ExchangeMessageInfo info)
        {
            Info = info;
            MailFolder = mailFolder;
            MailFolderUri = mailFolderUri;
        }
 
        public string MailFolder { get; set; }
        public string MailFolderUri { get; set; }
        public ExchangeMessageInfo Info { get; set; }
   }
}
