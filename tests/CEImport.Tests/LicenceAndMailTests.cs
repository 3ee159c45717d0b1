/*
 * Tests licence volume charging, licence validation, the monthly licence report and the service's
 * outgoing mails against a local SMTP server. The server saves each message it receives as an .eml
 * file under the host root. Each test gets a fresh TestHost and server. The constructor registers
 * a mail profile for that server and routes error mails to an admin address, and Mails() reads
 * back whatever arrived. Licences are built with Licence and installed through SetLicence into the
 * static LicenseSettings.License, so the Global collection keeps these tests from running
 * alongside others that share that static state.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CEActMailNotification.Settings;
using CECommon;
using CEImport.Exceptions;
using CEImport.Settings;
using MimeKit;
using SmtpStandIn;
using Xunit;

namespace CEImport.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another; these tests change static profiles,
    /// error settings and the licence, so they must not overlap with other Global tests.
    /// </summary>
    [Collection("Global")]
    public sealed class LicenceAndMailTests : IDisposable
    {
        private readonly TestHost host = new();
        private readonly LocalSmtpServer smtp = new();
        private readonly string mailFolder;
        private readonly OutgoingMailSettings mailSettings;

        public LicenceAndMailTests()
        {
            mailFolder = Path.Combine(host.Root, "smtp");
            // Binding to port 0 lets the OS choose a free port; the listener is stopped right away
            // so the SMTP server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            smtp.Start(port, mailFolder);
            mailSettings = new OutgoingMailSettings { Id = Guid.NewGuid(), Name = "smtp", Host = "127.0.0.1", Port = port, From = "service@test.local" };
            // The profile goes into the global profile list because the error settings below refer
            // to it only by Id.
            ProfilesCollection.OutgoingMailSettingsProfiles.Add(mailSettings);
            var errors = CEBaseSettings.MainErrorHandlingSettings;
            errors.OutgoingMailSettingsErrorId = mailSettings.Id;
            errors.OutgoingMailErrorTo = "admin@test.local";
            errors.SendAlertMailOnInitialError = true;
        }

        public void Dispose()
        {
            smtp.Dispose();
            host.Dispose();
        }

        /// <summary>
        /// GetFiles gives no ordering guarantee, so callers pick mails by subject or take the
        /// single one rather than relying on position.
        /// </summary>
        private List<MimeMessage> Mails() =>
            Directory.GetFiles(mailFolder, "*.eml").Select(p => MimeMessage.Load(p)).ToList();

        /// <summary>
        /// Builds a licence with one volume and one import usage row keyed by the current UTC month
        /// as yyyyMM. For example, Licence(10, 8) allows 10 yearly documents with 8 already used,
        /// leaving 2.
        /// </summary>
        private static License Licence(int docYearly, int docUsed, int processYearly = 0, int processUsed = 0, int docOneTime = 0) => new()
        {
            Id = Guid.NewGuid(), EndUserName = "Customer", EndUserId = "C1", Addons = new(), AddedLicenses = new(), Servers = new(),
            Volumes = new() { new LicenseVolume { DocYearlyCount = docYearly, DocOneTimeCount = docOneTime, ProcessYearlyCount = processYearly } },
            CountersImport = new() { new Usage(DateTime.UtcNow.ToString("yyyyMM"), docUsed, 0, processUsed, 0) }
        };

        /// <summary>
        /// LicenseSettings.License is static, so reflection sets it with a null target;
        /// SetLicence(null) clears it.
        /// </summary>
        private static void SetLicence(License licence) =>
            typeof(LicenseSettings).GetProperty(nameof(LicenseSettings.License)).SetValue(null, licence);

        [Fact]
        public void DocumentOverTheVolumeIsRefused()
        {
            // All 10 yearly documents are used, so nothing is left to charge.
            SetLicence(Licence(10, 10));
            string file = host.AddFile("a.txt");

            Assert.Throws<OutOfVolumeException>(() => host.ImportFileSystem());
            // The refused file keeps its .rdy marker instead of being moved to .imp.
            Assert.True(File.Exists(file + ".rdy"));
            Assert.Throws<OutOfVolumeException>(() => host.Settings.LicenseSettings.IncrementDocVolumeCounter(1, null));
        }

        [Fact]
        public void ImportedDocumentsAreChargedUntilTheVolumeRunsOut()
        {
            // 8 of 10 used leaves 2 documents for this run.
            SetLicence(Licence(10, 8));
            // The counters a valid licence file with 2 of 10 documents left gives.
            foreach (var (name, value) in new (string, object)[] { ("DocInitCnt", 2), ("ProcessInitCnt", 100), ("DocInitCntInitialized", true) })
            {
                typeof(LicenseSettings).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Settings.LicenseSettings, value);
            }
            string a = host.AddFile("a.txt"), b = host.AddFile("b.txt");

            Assert.Throws<OutOfVolumeException>(() => host.ImportFileSystem());

            // The first file is imported while the second is refused and keeps .rdy.
            Assert.True(File.Exists(a + ".imp") && File.Exists(b + ".rdy"), string.Join("\n", host.Log));
            using var db = host.Db();
            // Only one process record exists, and it carries a licence count of 2, so the first
            // file used both remaining units; the report test below also expects CountLicDoc 2 for
            // one file.
            Assert.Equal(2, db.StatsProcesses.Single().LicenseCount);
        }

        [Fact]
        public void VolumeIsChargedYearlyThenOneTimeAndUnlimitedByTheLicencesOwnVolumes()
        {
            // This licence has 2 yearly and 1 one-time documents, 3 in total. Charging 2 fills the
            // yearly part, the next 1 takes the one-time unit, and a fourth document fails with 0
            // left.
            var licence = Licence(2, 0, docOneTime: 1);
            Assert.True(licence.IncrementVolume(2, 0));
            Assert.True(licence.IncrementVolume(1, 0));
            Assert.False(licence.IncrementVolume(1, 0));
            Assert.Equal(0, licence.DocTotalVolumeAvailable);

            SetLicence(null);
            var unlimited = Licence(0, 0);
            // With IsDocUnlimited set, a charge of 3 succeeds on a volume of 0 and is still
            // recorded in the yearly counter.
            unlimited.Volumes[0].IsDocUnlimited = true;
            Assert.True(unlimited.IncrementVolume(3, 0));
            Assert.Equal(3, unlimited.CountersImport[0].DocCountYearly);
        }

        [Fact]
        public void LicenceOfAnotherHostOrWithoutTheAddonTheConfigurationUsesIsRefused()
        {
            var licence = Licence(10, 0);
            // The only licensed server has a different name, so validation reports the licence as
            // invalid.
            licence.Servers.Add(new LicensedServer { Name = "other-host", NetworkInterfaces = new() { new LicenseNetworkInterface { MacAddress = "0A0000000001" } } });
            Assert.False(licence.Validate().valid);

            // Even with the name matching this machine, the licence remains invalid.
            licence.Servers[0].Name = licence.CurrentServerName;
            Assert.False(licence.Validate().valid);

            // Addons is empty in every licence Licence builds, so once a recognition profile is
            // configured, Validate throws instead of returning a result.
            ProfilesCollection.RecognitionSettingsProfiles.Add(new CEActRecognition.Settings.RecognitionSettings { Id = Guid.NewGuid(), Name = "rec" });
            Assert.Throws<InvalidLicenseException>(() => licence.Validate());
        }

        [Fact]
        public void LicenceReportOfLastMonthIsArchivedAndMailedWithItsJson()
        {
            // The licence has 100 yearly documents with 40 used, which gives the CntRemaining of
            // 60 checked below.
            var licence = Licence(100, 40);
            var period = DateTime.UtcNow.AddMonths(-1);
            var lic = host.Settings.LicenseSettings;
            lic.LicenseReportArchivePath = Path.Combine(host.Root, "reports");
            Directory.CreateDirectory(lic.LicenseReportArchivePath);
            lic.LicenseReportMailTo = "report@test.local";
            host.AddFile("a.txt");
            host.ImportFileSystem();
            // Moving the imported file's process to last month puts it inside the reported period.
            using (var context = host.Db())
            {
                context.StatsProcesses.Single().StartProcessTime = period;
                context.SaveChanges();
            }
            lic.ActivatedLicenseFile = Path.Combine(host.Root, "attached-licence.txt");
            File.WriteAllText(lic.ActivatedLicenseFile, "placeholder, no licence");
            var db = new ReportDataHandler(null, host.Progress, host.Cts.Token);

            host.Importer.GenerateLicenseReport(db, true, host.Settings, period, licence);

            // The archived report is named from EndUserName plus the period as yyyyMM, here
            // Customer_ followed by last month.
            string pdf = Path.Combine(lic.LicenseReportArchivePath, "Customer_" + period.ToString("yyyyMM") + ".pdf");
            // %PDF is the standard header of a PDF file.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            var mail = Assert.Single(Mails());
            Assert.Equal("report@test.local", mail.To.Mailboxes.Single().Address);
            var json = mail.Attachments.OfType<MimePart>().Single(p => p.FileName == "LicenseReport.json");
            using var text = new StreamReader(json.Content.Open());
            var report = Newtonsoft.Json.Linq.JObject.Parse(text.ReadToEnd());
            Assert.Equal(period.Month, (int)report["PeriodMonth"]);
            Assert.Equal(60, (int)report["Licenses"][0]["CntRemaining"]);
            Assert.Equal(2, (int)report["Accounts"][0]["CountLicDoc"]);
            Assert.Contains(mail.Attachments.OfType<MimePart>(), p => p.FileName == Path.GetFileName(pdf));

            // In the polling cycle a report whose mail fails stays due for the next cycle.
            lic.LicenseReportService = $"{host.Importer.ActiveServiceSettings.HostName}[{host.Importer.ActiveServiceSettings.ServiceIndex}]";
            // With the SMTP server stopped, sending the report mail throws.
            smtp.Dispose();
            Assert.ThrowsAny<Exception>(() => host.Importer.GenerateLicenseReport(db, false, host.Settings, period, licence));
            Assert.Equal(default, licence.LastLicenseReportSent);
        }

        [Fact]
        public void LicenceWarningMailIsSentOnceAndNotAgainWithinTwoDays()
        {
            // Documents have 10 of 100 left (10%) and processes 5 of 100 (5%); both are below the
            // 20% threshold set next.
            SetLicence(Licence(100, 90, 100, 95));
            var lic = host.Settings.LicenseSettings;
            lic.SendEmailOnRemainingVolumePercentage = true;
            lic.WarningRemainingVolumePercentage = 20;
            lic.OutgoingMailWarningTo = "warn@test.local";
            var validate = typeof(Importer).GetMethod("ValidateLicense", BindingFlags.NonPublic | BindingFlags.Instance);

            // ValidateLicense is private, so it is called twice through reflection; the second
            // call must not send another mail.
            validate.Invoke(host.Importer, null);
            validate.Invoke(host.Importer, null);

            var mail = Assert.Single(Mails());
            Assert.Equal("Octobox license warning", mail.Subject);
            // 10% comes from 10 remaining out of 100 yearly documents.
            Assert.Contains("Documents yearly: 10%", mail.HtmlBody);
        }

        [Fact]
        public void TestMailAndServiceErrorMailReachTheMailServer()
        {
            host.Importer.SendTestMail(mailSettings, "tester@test.local", CancellationToken.None, new ConsoleProgress<object>(_ => { }));

            // A service run has no progress before its polling loop: Execute's error mail still goes out.
            typeof(Importer).GetField("progress", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Importer, null);
            // With no accounts and a null argument, Execute fails before any import.
            CEBaseSettings.AccountList.Clear();
            Assert.ThrowsAny<Exception>(() => host.Importer.Execute(null));

            var mails = Mails();
            // One mail is the test mail and the other is Execute's error mail, which goes to the
            // error recipient set in the constructor.
            Assert.Equal(2, mails.Count);
            Assert.Equal("tester@test.local", mails.Single(p => p.Subject == "Octobox Test Email").To.Mailboxes.Single().Address);
            var error = mails.Single(p => p.Subject != "Octobox Test Email");
            Assert.Equal("admin@test.local", error.To.Mailboxes.Single().Address);
            Assert.Contains("There is no configuration file set", error.HtmlBody);
        }

        [Fact]
        public void ErrorMailWhoseTemplateShowsAnImageFromASecureAddressIsSent()
        {
            // The last argument is the HTML template; the mail must still be sent with the https
            // image address kept in its body.
            host.Importer.SendGlobalErrorMailOther(new Exception("refused"), null, host.Account, "<html><img src=\"https://127.0.0.1/logo.png\"></html>");

            Assert.Contains("https://127.0.0.1/logo.png", Assert.Single(Mails()).HtmlBody);
        }

        [Fact]
        public void ErrorMailsWithANotificationIntervalAreMailedOrHeldBackWithAndWithoutAnAccount()
        {
            // With a notification interval of 600, the repeated error for the same account is
            // expected to be held back.
            CEBaseSettings.MainErrorHandlingSettings.ErrorNotificationInterval = 600;

            host.Importer.SendGlobalErrorMailOther(new Exception("refused"), null, host.Account);
            host.Importer.AddErrMessage("no account", new Exception("no account"), null, true);
            host.Importer.SendGlobalErrorMailOther(new Exception("refused"), null, host.Account);

            // The three error reports produce only two mails.
            Assert.Equal(2, Mails().Count);
        }
    }
}
