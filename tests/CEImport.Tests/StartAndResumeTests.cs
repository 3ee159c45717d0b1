/*
 * Drives the importer's start, polling and resume paths through a TestHost, reaching non-public
 * members by reflection. AsStarted puts the importer back in its state right after program start.
 * One test runs a full cycle that stops at the missing licence file, then performs the import step
 * by hand. Another runs the polling loop on its own thread with no licensed server and waits for
 * the log to show the next polling. StorePending leaves a batch pending so the resume and rollback
 * tests can finish it. The last test starts the built program as a child process in an empty
 * folder.
 */
using System.Diagnostics;
using System.Reflection;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class StartAndResumeTests
    {
        /// <summary>The importer as the program's start leaves it: its configuration read, no service settings yet.</summary>
        static void AsStarted(TestHost host)
        {
            // The host's connection string goes under ConnectionStrings:0:global, the colon form
            // of Microsoft.Extensions.Configuration for key global of the first array entry; it is
            // then written into the importer's non-public Configuration field.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:0:global"] = host.ConnectionString }).Build();
            typeof(Importer).GetField("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host.Importer, config);
            // The first-polling flag, no service settings and service id 0 leave the next cycle to
            // find the service and fill ActiveServiceSettings, which the first test then reads.
            host.Importer.isFirstPolling = true;
            host.Importer.ActiveServiceSettings = null;
            Global.ActiveServiceId = 0;
        }

        static void WaitForNextPolling(TestHost host)
        {
            // Checks a snapshot of the log every 50 ms for up to 60 seconds; the loop thread may
            // append to the log meanwhile, hence ToList before searching.
            var sw = Stopwatch.StartNew();
            while (!host.Log.ToList().Any(p => p.Contains("Next polling starting")) && sw.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(50);
            }
            // The importer is stopped even if the message never came, so the loop can end and the
            // caller's Join decides the outcome.
            host.Importer.Stop();
        }

        /// <summary>
        /// Calls a non-public importer method that takes one argument, the active service's mapped
        /// account ids, as both resume methods do.
        /// </summary>
        static void Invoke(TestHost host, string method) =>
            typeof(Importer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, new object[] { host.Importer.ActiveServiceSettings.MappedAccountIds });

        [Fact]
        public void PollingCycleRegistersTheServiceEndsAtTheLicenceFileAndItsImportStepImports()
        {
            using var host = new TestHost();
            AsStarted(host);
            Directory.CreateDirectory(host.Settings.FolderSettings.TempFolder);
            string file = host.AddFile("a.txt");

            // Execute starts the cycle on ThreadWorker, and Join waits up to 60 seconds for it to
            // finish.
            host.Importer.Execute(null);

            Assert.True(host.Importer.ThreadWorker.Join(TimeSpan.FromSeconds(60)));
            Assert.Contains(host.Log, p => p.Contains("License file not set"));
            // The cycle must have mapped the service to the host's single account and left the
            // service row Stopped, without importing the file.
            Assert.Equal(new[] { host.Account.Id }, host.Importer.ActiveServiceSettings.MappedAccountIds);
            using (var db = host.Db())
            {
                Assert.Equal(CECommon.Structures.ServiceStates.Stopped, db.Services.Single().State);
            }
            Assert.False(File.Exists(file + ".imp"));

            // The cycle's import step, as the loop runs it once the configuration (and its licence file) is accepted.
            Assert.True((bool)typeof(Importer).GetMethod("ValidateAccount", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, new object[] { host.Account }));
            host.ImportFileSystem();
            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
        }

        [Fact]
        public void FailedFirstCycleLeavesThePollingThreadWaitingForTheNext()
        {
            using var host = new TestHost();
            AsStarted(host);
            LicenseSettings.ServerId = Guid.Empty; // no licensed server: this service cannot be found, the first cycle fails
            Exception died = null;
            // Reflection wraps any exception thrown by the loop in TargetInvocationException, so
            // its inner exception is kept as the reason the loop died; null means the loop
            // returned after Stop.
            var loop = new Thread(() =>
            {
                try { typeof(Importer).GetMethod("PollingLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, null); }
                catch (TargetInvocationException e) { died = e.InnerException; }
            });

            loop.Start();
            WaitForNextPolling(host);

            Assert.True(loop.Join(TimeSpan.FromSeconds(30)));
            Assert.Null(died);
            Assert.Contains(host.Log, p => p.Contains("Error connecting to Octobox database"));
        }

        /// <summary>Imports a file with a service that leaves rule matching (or the workflow) to a later cycle.</summary>
        static string StorePending(TestHost host, bool ruleMatching)
        {
            // With ruleMatching true, IsProcessPendingRuleMatching is cleared and
            // IsProcessPendingBatches set, and the process is expected in RuleMatchPending; with
            // false the flags swap and ImportPending is expected.
            host.Importer.ActiveServiceSettings.IsProcessPendingRuleMatching = !ruleMatching;
            host.Importer.ActiveServiceSettings.IsProcessPendingBatches = ruleMatching;
            string file = host.AddFile("a.txt");
            host.ImportFileSystem();
            using var db = host.Db();
            Assert.Equal(ruleMatching ? ProcessStates.RuleMatchPending : ProcessStates.ImportPending, db.Processes.Single().ProcessState);
            Assert.False(File.Exists(file + ".imp"));
            // Both flags are set back to true before returning, so the resume call that follows
            // runs with both enabled.
            host.Importer.ActiveServiceSettings.IsProcessPendingRuleMatching = host.Importer.ActiveServiceSettings.IsProcessPendingBatches = true;
            return file;
        }

        [Theory]
        [InlineData(true, "ResumePendingRuleMatching")]
        [InlineData(false, "ResumeInternalActivities")]
        public void BatchLeftPendingIsResumedAndFinished(bool ruleMatching, string resume)
        {
            using var host = new TestHost();
            string file = StorePending(host, ruleMatching);

            Invoke(host, resume);

            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
            using var db = host.Db();
            // Resuming must remove the live process row and leave exactly one statistics row.
            Assert.Empty(db.Processes);
            Assert.Single(db.StatsProcesses);
        }

        [Fact]
        public void BatchMarkedForRollbackIsRolledBack()
        {
            using var host = new TestHost();
            string file = StorePending(host, true);
            using (var db = host.Db())
            {
                // The stored process is switched to RollbackPending and saved before the resume,
                // so the rollback path runs instead of a normal finish.
                db.Processes.Single().ProcessState = ProcessStates.RollbackPending;
                db.SaveChanges();
            }

            Invoke(host, "ResumeInternalActivities");

            // After the rollback the input file is expected to carry .rdy rather than .imp.
            Assert.True(File.Exists(file + ".rdy"), string.Join("\n", host.Log));
            using var db2 = host.Db();
            Assert.Empty(db2.Processes);
            // Include loads the steps; ?. treats a null Note as no match, and == true turns the
            // nullable result into a plain bool.
            Assert.Contains(db2.StatsProcesses.Include(p => p.StatsProcessSteps).Single().StatsProcessSteps, p => p.Note?.StartsWith("[Reprocessed by") == true);
        }

        [Fact]
        public void StartWithoutAppSettingsFailsWithItsMessage()
        {
            var cwd = Directory.CreateTempSubdirectory("ceimp-start").FullName;
            try
            {
                // Uses DOTNET_HOST_PATH when it is set, otherwise dotnet from the PATH. The
                // working directory is an empty temporary folder with no settings file.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = cwd, RedirectStandardError = true, RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CEImport.dll"));
                start.ArgumentList.Add("0");
                using var program = System.Diagnostics.Process.Start(start);
                // Standard error and standard output are joined, so the message is found on either
                // stream.
                string err = program.StandardError.ReadToEnd() + program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                Assert.NotEqual(0, program.ExitCode);
                Assert.Contains("The configuration file 'octobox.appsettings.json' was not found", err);
            }
            finally
            {
                Directory.Delete(cwd, true);
            }
        }
    }
}
