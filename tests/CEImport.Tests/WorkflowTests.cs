/*
 * Runs workflows and helpers of the import service on a TestHost. One test archives and mails an
 * imported batch to a local SMTP server that writes messages into a folder. Others cover an
 * activity timeout alert mail, a step skipped by a condition class emitted at run time, a failing
 * archive step that runs the error script, and rules-flow nodes that finalize or ignore. The rest
 * cover classifier training export, reuse of a process initializer, and literal versus regex OCR
 * search. The tests change shared static profiles and globals, most of them in the host's
 * configure callback.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using CEActArchive.Settings;
using CEActDocReview.Settings;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActMailNotification.Settings;
using CEActScripting.Settings;
using CECommon;
using CECommon.Structures;
using CEImport.BaseConnectors;
using CEImport.Settings;
using CEScriptObjects;
using SmtpStandIn;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class WorkflowTests
    {
        static readonly Guid SampleProjectId = new("38b2bef9-7f60-400b-ae66-6d7cf4dcea0f");

        static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port; the listener is stopped at once
            // so the SMTP server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Adds an archive step whose settings, named arch, go into
        /// ArchiveSettingsImportedProfiles; the container is returned so a test can attach a
        /// condition to it.
        /// </summary>
        static ActivityContainer Archive(TestHost h, string path) =>
            h.AddActivity(ActivityTypes.Archive, new ArchiveSettingsImported { Name = "arch", ArchivePath = path }, ProfilesCollection.ArchiveSettingsImportedProfiles);

        /// <summary>The script assembly of a project whose activity condition "SayNo" refuses every document.</summary>
        static void LoadSayNoScript(Guid projectId)
        {
            // The assembly is named CEScripts. plus the project id, the same form as the sample
            // assembly's name, and holds one public type SayNo derived from
            // ActivityConditionScriptBase.
            var ab = new PersistedAssemblyBuilder(new AssemblyName("CEScripts." + projectId), typeof(object).Assembly);
            var tb = ab.DefineDynamicModule("m").DefineType("SayNo", TypeAttributes.Public, typeof(ActivityConditionScriptBase));
            tb.DefineDefaultConstructor(MethodAttributes.Public);
            // A public virtual method with CanExecuteDocument's name and SCDocument parameter; its
            // body only pushes 0 and returns, so every call yields false.
            var il = tb.DefineMethod("CanExecuteDocument", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(bool), new[] { typeof(SCDocument) }).GetILGenerator();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            tb.CreateType();
            using var ms = new MemoryStream();
            // The assembly is saved into memory and loaded from those bytes, so its type is
            // present in the running process without a file on disk.
            ab.Save(ms);
            Assembly.Load(ms.ToArray());
        }

        [Fact]
        public void ArchiveThenMailRunOverAnImportedBatch()
        {
            int port = FreePort();
            using var smtp = new LocalSmtpServer();
            string mails = null;
            using var host = new TestHost(configure: h =>
            {
                // mails is assigned inside configure, so the assertions later read the same folder
                // the server writes each received message to.
                smtp.Start(port, mails = Path.Combine(h.Root, "mails"));
                Archive(h, Path.Combine(h.Root, "archive"));
                var outgoing = new OutgoingMailSettings { Id = Guid.NewGuid(), Name = "smtp", Host = "127.0.0.1", Port = port, From = "service@test.local" };
                ProfilesCollection.OutgoingMailSettingsProfiles.Add(outgoing);
                // The mail step uses the outgoing profile added just before, by its Id, to reach
                // the local server on the chosen port.
                h.AddActivity(ActivityTypes.EmailSpecific, new EmailNotificationSettingsImportedOther { Name = "mail", Enabled = true, OutgoingMailSettingsId = outgoing.Id, To = "ops@test.local", Subject = "Imported", Body = "Batch done" },
                    ProfilesCollection.EmailNotificationSettingsImportedOtherProfiles);
            });
            string file = host.AddFile("a.txt", "hello");

            host.ImportFileSystem();

            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
            // The archive folder must hold exactly one file whose content is the imported text,
            // and the mail folder exactly one message, which MimeKit parses.
            Assert.Equal("hello", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(host.Root, "archive")))));
            var mail = MimeKit.MimeMessage.Load(Assert.Single(Directory.GetFiles(mails)));
            Assert.Equal("Imported", mail.Subject);
            Assert.Equal("ops@test.local", mail.To.Mailboxes.Single().Address);
        }

        [Fact]
        public void ActivityTimeoutAlertIsMailedWithInitialErrorAlertsOff()
        {
            int port = FreePort();
            using var smtp = new LocalSmtpServer();
            string mails = null;
            using var host = new TestHost(configure: h =>
            {
                smtp.Start(port, mails = Path.Combine(h.Root, "mails"));
                var outgoing = new OutgoingMailSettings { Id = Guid.NewGuid(), Name = "smtp", Host = "127.0.0.1", Port = port, From = "service@test.local" };
                ProfilesCollection.OutgoingMailSettingsProfiles.Add(outgoing);
                // Only the activity timeout alert is switched on, with its mail profile and
                // recipient; these static settings are reset to defaults in finally so later tests
                // send no alerts.
                CEBaseSettings.MainErrorHandlingSettings = new() { SendAlertMailOnActivityTimeout = true, OutgoingMailSettingsErrorId = outgoing.Id, OutgoingMailErrorTo = "ops@test.local" };
            });
            try
            {
                // Sends the timeout notification directly for the host's complete activity, with
                // null as its first argument.
                new FileSystemConnector(host.Importer, false, host.Progress, host.Cts.Token).SendNotificationActivityTimeout(null, host.Complete);

                var mail = MimeKit.MimeMessage.Load(Assert.Single(Directory.GetFiles(mails)));
                Assert.Equal("ops@test.local", mail.To.Mailboxes.Single().Address);
                Assert.EndsWith("has exceeded the maximum process time", mail.Subject);
            }
            finally
            {
                CEBaseSettings.MainErrorHandlingSettings = new();
            }
        }

        [Fact]
        public void StepWhoseConditionScriptSaysNoArchivesNothing()
        {
            using var host = new TestHost(configure: h =>
            {
                var condition = new ActivityConditionSettings();
                condition.SetActivityConditionType(ActivityConditionTypes.Script);
                ((ActivityConditionTypeScript)condition.ActivityConditionTypeObject).ScriptClass = "sayno";
                Archive(h, Path.Combine(h.Root, "archive")).ActivityConditionSettings = condition;
            });
            // The emitted assembly is named after the ProjectId that the arch profile holds once
            // the host is configured.
            LoadSayNoScript(ProfilesCollection.ArchiveSettingsImportedProfiles.Single(p => p.Name == "arch").ProjectId);
            string file = host.AddFile("a.txt");

            host.ImportFileSystem();

            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
            // The batch must still finish as imported while the archive folder stays empty,
            // because the condition refused the document.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.Root, "archive")));
        }

        [Fact]
        public void FailingStepRunsTheErrorScriptAndFailsTheBatch()
        {
            using var host = new TestHost(configure: h =>
            {
                Global.LoadedConfigId = SampleProjectId;
                Directory.CreateDirectory(Path.Combine(h.Root, "proj", "Assemblies"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, $"CEScripts.{SampleProjectId}.dll"), Path.Combine(h.Root, "proj", "Assemblies", $"CEScripts.{SampleProjectId}.dll"));
                // An empty archive path is expected to make the archive step fail with the "has no
                // archive path" message.
                Archive(h, "");
                var onError = new ScriptSettings { Id = Guid.NewGuid(), Name = "on error", ScriptClass = "SampleActivityError" };
                ProfilesCollection.ScriptErrorSettingsProfiles.Add(onError);
                // The error script settings are registered as a profile, and an ErrorScript
                // activity pointing at them by Id is appended to the workflow.
                h.Workflow.Activities.Add(new ActivityContainer { ActivityType = ActivityTypes.ErrorScript, Name = "error script", ActivitySettingsId = onError.Id });
            });
            typeof(Importer).GetMethod("LoadScriptAssembly", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, null);
            string file = host.AddFile("a.txt");
            var messages = new List<string>();

            // Progress messages are collected for the assertions and also forwarded to the host's
            // progress.
            new FileSystemConnector(host.Importer, false, new ConsoleProgress<ProgressMessage>(m => { messages.Add(m.Text); host.Progress.Report(m); }), host.Cts.Token).Import(host.Account, true, "", new());

            // The input file must get .err, the error script must have run, and the statistics row
            // must be FAILED.
            Assert.True(File.Exists(file + ".err"), string.Join("\n", messages));
            Assert.Contains("Executing error script activity: on error", messages);
            Assert.Contains("Archive profile 'arch' has no archive path", messages);
            using var db = host.Db();
            Assert.Equal(ProcessStates.FAILED, db.StatsProcesses.Single().ProcessState);
        }

        [Theory]
        [InlineData(ActivityTypes.FinalizeEx, "will be finalized only", InitProcessActions.LogAndFinalize)]
        [InlineData(ActivityTypes.IgnoreEx, "will be ignored", InitProcessActions.LogAndIgnore)]
        public void FinalizeOnlyAndIgnoreNodesEndTheRulesFlowWithoutImport(ActivityTypes node, string logged, InitProcessActions action)
        {
            // Replaces the type of the rules flow's second activity with the node under test.
            using var host = new TestHost(configure: h => ((ActivityContainer)h.Account.Rulesflow.Activities[1]).ActivityType = node);
            string file = host.AddFile("a.txt");
            var messages = new List<string>();

            new FileSystemConnector(host.Importer, false, new ConsoleProgress<ProgressMessage>(m => { messages.Add(m.Text); host.Progress.Report(m); }), host.Cts.Token).Import(host.Account, true, "", new());

            // The message may end with or without a final period.
            Assert.Contains(messages, m => m.EndsWith(logged) || m.EndsWith(logged + "."));
            Assert.DoesNotContain(messages, m => m.Contains("will be processed"));
            using var db = host.Db();
            // Each node must record its own InitProcessAction, LogAndFinalize or LogAndIgnore, on
            // the statistics row.
            Assert.Equal(action, db.StatsProcesses.Single().InitProcessAction);
        }

        [Fact]
        public void TrainingOnlyReviewOfASavedConfigurationExportsTheClassifierTrainingText()
        {
            var reviewId = Guid.NewGuid();
            using var host = new TestHost(configure: h =>
            {
                var onnx = new OnnxClassifierLocator { Id = Guid.NewGuid(), Name = "onnx" };
                LocatorsCollection.AllItems.Add(onnx);
                // The review profile runs in training-only mode, and its single field "Types >
                // Invoice" is read by the ONNX locator added to the static LocatorsCollection.
                ProfilesCollection.DocReviewSettingsProfiles.Add(new DocReviewSettings { Id = reviewId, Name = "review", IsTrainingOnlyMode = true, DocReviewFields = { new DocReviewField { Name = "Types > Invoice", Locator = onnx } } });
            });
            string file = host.AddFile("a.pdf", rdy: false);
            // The medium is marked for the class trainer and the document has type Invoice; its
            // OCR holds one line of two words, Invoice and 42.
            var doc = new WorkflowDocument("a.pdf", new Medium(file) { IsMarkedforClassTrainer = true }) { DocumentTypes = { new DocumentType("Invoice") } };
            doc.Media[0].OcrResults.Add(new OcrResult { Pages = { new OcrPage { Lines = { new OcrLine { Words = { new OcrWord { Text = "Invoice" }, new OcrWord { Text = "42" } } } } } } });
            var batch = new BaseDocumentProcess { ConfigId = Global.LoadedConfigId, ExternalActivitySettingsId = reviewId, Attachments = { doc } };

            host.Importer.ExecuteClassifierTraining(batch);

            // The export is named after the document's base name and its type, so a.pdf with
            // Invoice gives a_Invoice.txt in the input folder.
            string exported = Path.Combine(host.InFolder, "a_Invoice.txt");
            Assert.Contains(host.Log, m => m.EndsWith("Classifier training text exported: " + exported));
            // The words are written separated by a space; Trim ignores any line break around them.
            Assert.Equal("Invoice 42", File.ReadAllText(exported).Trim());
            // Exporting clears the trainer mark on the medium.
            Assert.False(doc.Media[0].IsMarkedforClassTrainer);
        }

        [Fact]
        public void HelperProgramsOnAReusedInitializerReturnNoEarlierResult()
        {
            using var host = new TestHost();
            string mail = Path.Combine(host.Root, "a.eml"), body = Path.Combine(host.Root, "a_body.html"), gone = Path.Combine(host.Root, "gone.eml");
            EwsImportTests.Mail("body", DateTime.Now).WriteTo(mail);
            var helper = new ProcessInitializer(new Progress<ProgressMessage>(), 1);

            // The first conversion returns the body path with .pdf in place of .html.
            Assert.Equal(Path.ChangeExtension(body, ".pdf"), helper.ConvertHtmlBody(mail, body, null, false));
            // The later calls on the same initializer use a missing mail or no output and must
            // return empty or throw; none may give back the earlier PDF path.
            Assert.Empty(helper.RecognizeFile(gone, "", 1, new CEActRecognition.Settings.OcrSettings(), default));
            Assert.Empty(helper.ConvertFile(mail, new CEActFileConverter.Settings.ConvertSettings(), null, 1));
            Assert.Throws<CEActFileConverter.ConversionException>(() => helper.ConvertHtmlBody(gone, body, null, false));
        }

        [Fact]
        public void OcrTextSearchTakesAPlainTextLiterally()
        {
            using var host = new TestHost();
            string ocr = host.AddFile("a.txt", "Total (EUR) 1+1", rdy: false);

            // With the flag false the text is matched literally and regardless of case, so the
            // parentheses and the plus need no escaping.
            Assert.True(new OcrAnalyzer().RegexExists("a.pdf", "total (eur) 1+1", false, ocr));
            // "total (usd" would be an unbalanced group as a regex; taken literally, it gives
            // false instead of an exception.
            Assert.False(new OcrAnalyzer().RegexExists("a.pdf", "total (usd", false, ocr));
            // With the flag true the pattern is a regex, so the parentheses are escaped and \d
            // matches the digit 1.
            Assert.True(new OcrAnalyzer().RegexExists("a.pdf", @"total \(eur\) \d", true, ocr));
        }
    }
}
