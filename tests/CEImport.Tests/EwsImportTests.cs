/*
 * Tests the Exchange mail import over EWS, with each mailbox laid out as .eml files under a root
 * named by the CE_EWS_ROOT environment variable. The helpers build MimeKit messages, a minimal PDF
 * attachment and opaque binary parts. They also register completion profiles that move finished
 * mails to a "Processed" folder and failed mails to an "Error" folder. The tests check which mails
 * are imported and moved, and how many documents each mail yields. They also check that a
 * subfolder listing which fails and is retried does not count mails twice. Each test restores the
 * previous environment value in a finally block, since that variable is process-wide.
 */
using CECommon;
using CECommon.Structures;
using CEImport.BaseConnectors;
using CEImport.Settings;
using MimeKit;
using Xunit;

namespace CEImport.Tests
{
    /// <summary>
    /// Shares the "Global" collection because the helpers add to the static ProfilesCollection and
    /// the tests change a process-wide environment variable.
    /// </summary>
    [Collection("Global")]
    public class EwsImportTests
    {
        /// <summary>
        /// Builds a multipart/mixed mail whose first part is a plain text body, with an optional
        /// attachment appended after it. The GraphImportTests reuse it.
        /// </summary>
        internal static MimeMessage Mail(string subject, DateTime date, MimeEntity attachment = null)
        {
            // A fresh guid in the message id keeps mails distinct even when subject and date
            // repeat.
            var m = new MimeMessage { Subject = subject, Date = date, MessageId = Guid.NewGuid().ToString("N") + "@test" };
            m.From.Add(new MailboxAddress("Sender", "sender@test"));
            m.To.Add(new MailboxAddress("Box", "box@test"));
            var body = new Multipart("mixed") { new TextPart("plain") { Text = "Hello " + subject } };
            if (attachment != null)
            {
                body.Add(attachment);
            }
            m.Body = body;
            return m;
        }

        /// <summary>
        /// A minimal one-page PDF carried as base64, so it is a real PDF attachment rather than raw
        /// bytes.
        /// </summary>
        internal static MimePart Pdf(string name) => new MimePart("application", "pdf")
        {
            FileName = name,
            Content = new MimeContent(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(
                "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj 3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF"))),
            ContentTransferEncoding = ContentEncoding.Base64
        };

        /// <summary>
        /// Adds two profiles to the static profile collections and wires them to the host's
        /// workflow. The processed profile uses the given finalize logic and moves mail to
        /// "Processed". The error profile always moves mail to "Error" and is reached through an
        /// added CompletionError activity.
        /// </summary>
        internal static void Completion(TestHost h, FinalizeLogic logic = FinalizeLogic.MoveToMailFolder)
        {
            var done = new CompletionProcessedSettings { Id = Guid.NewGuid(), Name = "done", FinalizeLogicMail = logic, MailFolderTargetPath = "Processed" };
            ProfilesCollection.CompletionProcessedSettingsProfiles.Add(done);
            // The host's Complete activity is repointed at the new profile. Without this, the
            // finalize settings above would not be used.
            h.Complete.ActivitySettingsId = done.Id;
            var err = new CompletionSettings { Id = Guid.NewGuid(), Name = "err", FinalizeLogicMail = FinalizeLogic.MoveToMailFolder, MailFolderTargetPath = "Error" };
            ProfilesCollection.CompletionErrorSettingsProfiles.Add(err);
            h.Workflow.Activities.Add(new ActivityContainer { ActivityType = ActivityTypes.CompletionError, Name = "error", ActivitySettingsId = err.Id });
        }

        /// <summary>
        /// Three bytes of octet-stream, used where only the attachment's file name matters.
        /// </summary>
        static MimePart Part(string name) => new("application", "octet-stream") { FileName = name, Content = new MimeContent(new MemoryStream(new byte[] { 1, 2, 3 })) };

        [Fact]
        public void IgnoredArchiveAttachmentIsLeftOutAndASplitArchiveBesideAFileWithoutExtensionIsImported()
        {
            // The previous value is saved so the finally block can restore it.
            string oldRoot = Environment.GetEnvironmentVariable("CE_EWS_ROOT");
            using var host = new TestHost(AccountTypes.Exchange, h =>
            {
                h.Account.ExchangeMailProtocol = ExchangeMailProtocols.Ews;
                h.Account.HostName = "https://exch/EWS/Exchange.asmx";
                h.Account.MailAccountUsers.Add(new MailAccountUser { Enabled = true, UserName = "u", PassWord = "p" });
                Completion(h);
                var content = ProfilesCollection.ContentSettingsProfiles.OfType<BaseContentSettings>().Single();
                content.ImportContentStructure = MailImportContentStructures.BodyAndAttachments;
                // With archive handling set to Ignore, the zip attachment must be left out of the
                // import.
                content.ZipFileHandling = ZipFileHandling.Ignore;
            });
            try
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", host.Root);
                string box = Path.Combine(host.Root, "exch"), inbox = Path.Combine(box, "Inbox");
                Directory.CreateDirectory(inbox);
                Directory.CreateDirectory(Path.Combine(box, "Processed"));
                var zipped = Mail("zipped", new DateTime(2026, 2, 1), Pdf("invoice.pdf"));
                ((Multipart)zipped.Body).Add(Part("docs.zip"));
                zipped.WriteTo(Path.Combine(inbox, "a.eml"));
                var split = Mail("split", new DateTime(2026, 2, 2), Part("scan"));
                ((Multipart)split.Body).Add(Part("docs.7z.001"));
                split.WriteTo(Path.Combine(inbox, "b.eml"));

                MailConnectorFactory.Create(host.Account, host.Importer, false, host.Progress, host.Cts.Token).Import(host.Account, 0, true, "", new List<ImportedObject>());

                // The order is sorted first, so the check does not depend on the order of the file
                // listing.
                Assert.Equal(new[] { "a.eml", "b.eml" }, Directory.GetFiles(Path.Combine(box, "Processed")).Select(Path.GetFileName).Order());
                using var db = host.Db();
                // The first mail yields two documents, its body and the PDF, because the zip is
                // dropped. The second yields three: body, extensionless file and split archive
                // part.
                Assert.Equal(new[] { 2, 3 }, db.StatsProcesses.OrderBy(p => p.Id).Select(p => p.DocCount));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", oldRoot);
            }
        }

        [Fact]
        public void InboxMailsAreImportedAndMovedToProcessedButOlderMailIsLeft()
        {
            string oldRoot = Environment.GetEnvironmentVariable("CE_EWS_ROOT");
            using var host = new TestHost(AccountTypes.Exchange, h =>
            {
                h.Account.ExchangeMailProtocol = ExchangeMailProtocols.Ews;
                h.Account.HostName = "https://exch/EWS/Exchange.asmx";
                h.Account.MailAccountUsers.Add(new MailAccountUser { Enabled = true, UserName = "u", PassWord = "p" });
                // The cutoff date is later than the third mail's date, so that mail must stay in
                // the inbox.
                h.Account.MaxDateReceived = new DateTime(2025, 1, 1);
                Completion(h);
                ProfilesCollection.ContentSettingsProfiles.OfType<BaseContentSettings>().Single().ImportContentStructure = MailImportContentStructures.BodyAndAttachments;
            });
            try
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", host.Root);
                string box = Path.Combine(host.Root, "exch"), inbox = Path.Combine(box, "Inbox"), processed = Path.Combine(box, "Processed");
                Directory.CreateDirectory(inbox);
                Directory.CreateDirectory(processed);
                Mail("with pdf", new DateTime(2026, 2, 1), Pdf("invoice.pdf")).WriteTo(Path.Combine(inbox, "a.eml"));
                // The second mail attaches a whole message as an inner .eml that carries its own
                // PDF.
                Mail("with eml", new DateTime(2026, 2, 2), new MessagePart { Message = Mail("inner", new DateTime(2026, 1, 1), Pdf("inner.pdf")), ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = "inner.eml" } }).WriteTo(Path.Combine(inbox, "b.eml"));
                Mail("old", new DateTime(2024, 6, 1)).WriteTo(Path.Combine(inbox, "c.eml"));

                var account = host.Account;
                var connector = MailConnectorFactory.Create(account, host.Importer, false, host.Progress, host.Cts.Token);
                // The factory chooses EwsConnector when the account's protocol is set to Ews.
                Assert.IsType<EwsConnector>(connector);
                connector.Import(account, 0, true, "", new List<ImportedObject>());

                // The joined host log is the failure message, so a failing run shows what the
                // import reported.
                Assert.True(File.Exists(Path.Combine(processed, "a.eml")), string.Join("\n", host.Log));
                Assert.True(File.Exists(Path.Combine(processed, "b.eml")));
                Assert.Equal(new[] { "c.eml" }, Directory.GetFiles(inbox).Select(Path.GetFileName));
                using var db = host.Db();
                // The PDF mail counts two documents and the mail with the embedded message counts
                // three.
                Assert.Equal(new[] { 2, 3 }, db.StatsProcesses.OrderBy(p => p.Id).Select(p => p.DocCount));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", oldRoot);
            }
        }

        [Fact]
        public void SubfolderListingThatFailsOnceListsTheInboxMailOnce()
        {
            string oldRoot = Environment.GetEnvironmentVariable("CE_EWS_ROOT");
            using var host = new TestHost(AccountTypes.Exchange, h =>
            {
                h.Account.ExchangeMailProtocol = ExchangeMailProtocols.Ews;
                h.Account.HostName = "https://exch/EWS/Exchange.asmx";
                // Recursive import makes the connector list the Inbox's "Sub" folder in addition
                // to the Inbox itself.
                h.Account.ImportRecursive = true;
                h.Account.MailAccountUsers.Add(new MailAccountUser { Enabled = true, UserName = "u", PassWord = "p" });
                Completion(h);
            });
            try
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", host.Root);
                string box = Path.Combine(host.Root, "exch"), sub = Path.Combine(box, "Inbox", "Sub"), unwritten = Path.Combine(sub, "c.eml");
                Directory.CreateDirectory(sub);
                Directory.CreateDirectory(Path.Combine(box, "Processed"));
                Mail("top", new DateTime(2026, 2, 1)).WriteTo(Path.Combine(box, "Inbox", "a.eml"));
                Mail("sub", new DateTime(2026, 2, 2)).WriteTo(Path.Combine(sub, "b.eml"));
                // A mail not yet stored cannot be read, so the subfolder's listing fails until it is.
                File.CreateSymbolicLink(unwritten, Path.Combine(host.Root, "pending.eml"));
                // Every message is forwarded to host.Progress so host.Log keeps recording. When
                // the failure of attempt 2 is reported, the missing mail is written behind the
                // symbolic link so that a later listing can read it.
                var progress = new ConsoleProgress<ProgressMessage>(m =>
                {
                    host.Progress.Report(m);
                    if (m.Text?.StartsWith("Listing message infos failed on attempt 2") == true)
                    {
                        Mail("late", new DateTime(2026, 2, 3)).WriteTo(Path.Combine(host.Root, "pending.eml"));
                    }
                });

                // The connector is built directly so that it receives the custom progress.
                new EwsConnector(host.Importer, false, progress, host.Cts.Token).Import(host.Account, 0, true, "", new List<ImportedObject>());

                // A count of 3 means the two mails and the late one were each counted once, even
                // though the subfolder listing was retried.
                Assert.Contains(host.Log, p => p.EndsWith(" : Mail count: 3"));
                // Attempts are numbered from 0, so this confirms the retry started with the very
                // first listing.
                Assert.Contains(host.Log, p => p.Contains("Listing message infos failed on attempt 0"));
                using var db = host.Db();
                Assert.Equal(3, db.StatsProcesses.Count());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CE_EWS_ROOT", oldRoot);
            }
        }
    }
}
