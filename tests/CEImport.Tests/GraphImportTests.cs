/*
 * Tests mail import over Microsoft Graph against a GraphMailServer that serves .eml files from a
 * local folder. Delays are recorded through an injected delay action instead of being waited out.
 * The first test sends the static CreateOverride hook through MailConnectorFactory and has the
 * server throttle one request. It checks that only unread mails are imported and moved and that
 * exactly one wait was requested. The second test builds the connector directly under a Thai
 * culture and checks that the date cutoff still filters correctly.
 */
using System.Globalization;
using CECommon;
using CECommon.Structures;
using CEImport.BaseConnectors;
using CEImport.Settings;
using GraphStandIn;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class GraphImportTests
    {
        [Fact]
        public void UnreadInboxMailsAreImportedAndMovedThroughThrottling()
        {
            using var host = new TestHost(AccountTypes.Exchange, h =>
            {
                h.Account.ExchangeMailProtocol = ExchangeMailProtocols.MSGraph;
                h.Account.ImportUnreadOnly = true;
                // The Graph client is built with the mailbox of the user at the index the
                // connector passes in.
                h.Account.MailAccountUsers.Add(new MailAccountUser { Enabled = true, UserName = "u", Mailbox = "box@test" });
                EwsImportTests.Completion(h);
            });
            using var server = new GraphMailServer(Path.Combine(host.Root, "graph"));
            string inbox = Path.Combine(server.RootFolder, "Inbox"), processed = Path.Combine(server.RootFolder, "Processed");
            Directory.CreateDirectory(processed);
            EwsImportTests.Mail("one", new DateTime(2026, 2, 1)).WriteTo(Path.Combine(inbox, "a.eml"));
            EwsImportTests.Mail("two", new DateTime(2026, 2, 2)).WriteTo(Path.Combine(inbox, "b.eml"));
            EwsImportTests.Mail("read", new DateTime(2026, 2, 3)).WriteTo(Path.Combine(inbox, "c.eml"));
            // A ".read" file beside a mail marks that mail as read, so the unread-only account
            // must skip it.
            File.WriteAllText(Path.Combine(inbox, "c.eml.read"), "");

            var delays = new List<TimeSpan>();
            Action<TimeSpan, CancellationToken> delay = (t, _) => delays.Add(t);
            // Every connector the factory creates now talks to the local server and records its
            // waits in delays. The override is static, so the finally block clears it for the
            // tests that follow.
            MailConnectorFactory.CreateOverride = (acc, imp, isTest, progress, ct) => new MsGraphConnector(imp, isTest, progress, ct,
                (i, a, _) => new MsGraphMailClient(server.Credential, new[] { "Mail.ReadWrite" }, a.MailAccountUsers[i].MailboxFilled, server.BaseUrl, a.MsGraphAuthType, null, delay), delay);
            try
            {
                // The server throttles the next request, so the connector must wait once before
                // the import can succeed.
                server.ThrottleNextRequest = true;
                var account = host.Account;
                MailConnectorFactory.Create(account, host.Importer, false, host.Progress, host.Cts.Token).Import(account, 0, true, "", new List<ImportedObject>());
            }
            finally
            {
                MailConnectorFactory.CreateOverride = null;
            }

            Assert.True(Directory.GetFiles(processed).Length == 2, string.Join("\n", host.Log));
            Assert.Equal(new[] { "a.eml", "b.eml" }, Directory.GetFiles(processed).Select(Path.GetFileName).Order());
            // The read mail and its marker stay in the inbox.
            Assert.Equal(new[] { "c.eml", "c.eml.read" }, Directory.GetFiles(inbox).Select(Path.GetFileName).Order());
            // A single wait of one second shows the throttled request led to exactly one delay.
            Assert.Equal(TimeSpan.FromSeconds(1), Assert.Single(delays));
            using var db = host.Db();
            Assert.Equal(2, db.StatsProcesses.Count(p => p.ProcessState == ProcessStates.Completed));
        }

        [Fact]
        public void MailsSinceTheAccountDateAreImportedUnderAThaiCulture()
        {
            using var host = new TestHost(AccountTypes.Exchange, h =>
            {
                h.Account.ExchangeMailProtocol = ExchangeMailProtocols.MSGraph;
                h.Account.MaxDateReceived = new DateTime(2025, 1, 1);
                h.Account.MailAccountUsers.Add(new MailAccountUser { Enabled = true, UserName = "u", Mailbox = "box@test" });
                EwsImportTests.Completion(h);
            });
            using var server = new GraphMailServer(Path.Combine(host.Root, "graph"));
            string inbox = Path.Combine(server.RootFolder, "Inbox"), processed = Path.Combine(server.RootFolder, "Processed");
            Directory.CreateDirectory(processed);
            EwsImportTests.Mail("new", new DateTime(2026, 2, 1)).WriteTo(Path.Combine(inbox, "a.eml"));
            EwsImportTests.Mail("old", new DateTime(2024, 6, 1)).WriteTo(Path.Combine(inbox, "b.eml"));

            var culture = CultureInfo.CurrentCulture;
            // The th-TH culture uses the Thai Buddhist calendar by default. Date text formatted
            // with the current culture would therefore carry a different year, yet the cutoff must
            // still let only the newer mail through.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                new MsGraphConnector(host.Importer, false, host.Progress, host.Cts.Token,
                    (i, a, _) => new MsGraphMailClient(server.Credential, new[] { "Mail.ReadWrite" }, a.MailAccountUsers[i].MailboxFilled, server.BaseUrl, a.MsGraphAuthType, null, (t, _) => { }))
                    .Import(host.Account, 0, true, "", new List<ImportedObject>());
            }
            finally
            {
                // The previous culture is restored even if the import throws, so the tests that
                // follow are not affected.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { "a.eml" }, Directory.GetFiles(processed).Select(Path.GetFileName));
            // The older mail falls before the cutoff and stays in the inbox.
            Assert.Equal(new[] { "b.eml" }, Directory.GetFiles(inbox).Select(Path.GetFileName));
        }
    }
}
