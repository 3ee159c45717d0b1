/*
 * Tests ReportDataHandler against a SQLite database file inside a temp root that each test
 * instance gets to itself. Register loads a project written by SettingsTests.WriteProject and
 * points the connection at r.db. It then installs a licensed server for this machine, synchronizes
 * the database and the service, and stores the active service id. The tests cover registration,
 * step-by-step process logging and statistics, rollback, failing synchronization on a read-only
 * connection, and connection string validation. Dispose releases pooled SQLite connections and
 * then deletes the root.
 */
using System.Net;
using System.Reflection;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using CEStructures;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CEImport.Tests
{
    /// <summary>The reporting database on its SQLite stand-in, filled from Data/Settings/Settings.ocf.</summary>
    [Collection("Global")]
    public class ReportingDatabaseTests : IDisposable
    {
        /// <summary>
        /// Uses the DNS host name when it is longer than 15 characters and Environment.MachineName
        /// otherwise. For example, a 20-character DNS name is kept, while a 10-character one is
        /// replaced by MachineName.
        /// </summary>
        private static readonly string HostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName();
        /// <summary>
        /// Eight hex characters of a new Guid keep each test's root apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "cedb-" + Guid.NewGuid().ToString("N")[..8]);
        private readonly CEBaseSettings settings = new();
        private readonly ReportDataHandler db = new();

        static ReportingDatabaseTests()
        {
            // The service index is the program's first argument.
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new[] { Environment.GetCommandLineArgs()[0], "0" });
        }

        private DataBaseSettings DbSettings => settings.DataBaseSettings;

        /// <summary>
        /// Each call opens a new context on the current connection string, and callers dispose it.
        /// </summary>
        private SqlDbContext Db() => new(new DbContextOptions<SqlDbContext>()) { ConnString = DbSettings.ConnectionString };

        /// <summary>What the service start does once the licence named this server: sync the configuration, register the service.</summary>
        private string Register()
        {
            string ocf = SettingsTests.WriteProject(root);
            settings.LoadFromXml(ocf, false, false);
            // The connection string is set after LoadFromXml, so it replaces whatever the project
            // file held.
            DbSettings.ConnectionString = "Data Source=" + Path.Combine(root, "r.db");
            LicenseSettings.Server = new LicensedServer { Name = HostName, ServerId = Guid.NewGuid(), NetworkInterfaces = new() { new LicenseNetworkInterface() } };
            LicenseSettings.ServerId = LicenseSettings.Server.ServerId;
            db.SynchronizeDatabase(settings);
            db.SynchronizeService(settings, ServiceTypes.Import);
            // Index 0 matches the "0" argument put on the command line in the static constructor.
            Global.ActiveServiceId = db.GetActiveServiceId(DbSettings, HostName, 0, ServiceTypes.Import);
            return ocf;
        }

        [Fact]
        public void ServiceIsRegisteredForItsProjectAndAccountAndFindsItsSettingsFile()
        {
            string ocf = Register();
            // The activated config file is found after registration and is unchanged by a second
            // synchronization.
            Assert.Equal(ocf, settings.GetActivatedConfigFileName(DbSettings.ConnectionString, ServiceTypes.Import));
            db.SynchronizeDatabase(settings);
            Assert.Equal(ocf, settings.GetActivatedConfigFileName(DbSettings.ConnectionString, ServiceTypes.Import));
            Assert.True(File.Exists(ocf + "_active"));
            using var context = Db();
            var account = context.Accounts.Include(p => p.Project).Single();
            Assert.True(account.IsActive);
            Assert.Equal(Global.ActiveProjectId, account.Project.Id);
            Assert.Equal("Import", context.ExecutionContainers.Single().Name);
            Assert.True(context.Workflows.Single().IsActive);
        }

        [Fact]
        public void ProcessIsLoggedStepByStepAndMovedToStatistics()
        {
            Register();
            var account = CEBaseSettings.AccountList.Single();
            string file = Path.Combine(root, "in", "Scan.PDF");
            var info = new ImportInfo(ImportObjectTypes.File) { FileName = "Scan.PDF", FileNameFull = file, DateCreated = DateTime.Now, DateModified = DateTime.Now };
            // LogInitialObject returns a task, and .Result waits for it.
            Assert.True(db.LogInitialObject(DbSettings, info).Result);
            var docProcess = new BaseDocumentProcess(0, DbSettings) { Info = info, StartProcessTime = DateTime.Now };
            var (rules, container) = docProcess.GetDocProcessExecutionBlock(info, account, null, CancellationToken.None, false, false, db);
            docProcess.SetDocProcessRules(account, rules, container);
            db.LogInitialProcess(DbSettings, info, docProcess, false);
            db.LogStartProcessStep(null, DbSettings, docProcess, account.SelectedWorkflow.Activities[1], "Service", false);
            db.LogEndProcessStep(null, DbSettings, docProcess, ActivityStates.Ok, ActivityStates.Ok);

            DateTime read = docProcess.EntityProcess.LastUpdateTime.Value;
            // A last-update time one second older than the stored one raises
            // StateOutOfSynchException. The exact stored value in the next call is accepted.
            Assert.Throws<StateOutOfSynchException>(() => db.UpdateStateChanged(null, DbSettings, docProcess.ProcessId, ActivityStates.Suspended, 0, 0, read.AddSeconds(-1), DateTime.Now, false));
            Assert.True(db.UpdateStateChanged(null, DbSettings, docProcess.ProcessId, ActivityStates.Suspended, 0, 0, read, DateTime.Now, false));

            // Finishing the process moves it into the statistics tables, so Processes is empty
            // afterwards.
            db.LogProcessStats(null, docProcess, docProcess.ProcessId, DbSettings, "", ProcessStates.Finished);
            using var context = Db();
            Assert.Empty(context.Processes);
            var stats = context.StatsProcesses.Include(p => p.StatsProcessSteps).Include(p => p.StatsRuleSteps).Single();
            Assert.Equal(ProcessStates.Finished, stats.ProcessState);
            Assert.Equal(context.Accounts.Single().Id, stats.AccountId);
            Assert.Equal(context.Workflows.Single().Id, stats.WorkflowId);
            Assert.Equal(("Archive", ActivityStates.Ok), (stats.StatsProcessSteps.Single().ActivityName, stats.StatsProcessSteps.Single().State));
            Assert.True(stats.StatsRuleSteps.Single().IsMatched);
            Assert.Equal(file, context.ImportedObjects.Single(p => p.Id == stats.ImportedObjectId).Name);
        }

        [Fact]
        public void ProcessRollsBackToItsLatestStepAndAUsersStateChangeIsLoggedAsMonitorStep()
        {
            Register();
            var account = CEBaseSettings.AccountList.Single();
            var info = new ImportInfo(ImportObjectTypes.File) { FileName = "a.pdf", FileNameFull = Path.Combine(root, "a.pdf"), DateCreated = DateTime.Now, DateModified = DateTime.Now };
            db.LogInitialObject(DbSettings, info);
            var docProcess = new BaseDocumentProcess(0, DbSettings) { Info = info, StartProcessTime = DateTime.Now };
            var (rules, container) = docProcess.GetDocProcessExecutionBlock(info, account, null, CancellationToken.None, false, false, db);
            docProcess.SetDocProcessRules(account, rules, container);
            db.LogInitialProcess(DbSettings, info, docProcess, false);
            var later = new ActivityContainer { Id = new Guid("0aaaaaaa-0000-0000-0000-000000000000"), Name = "later", ActivityType = ActivityTypes.Archive };
            // first is logged before later, although later's Id sorts lower, so the rollback's
            // choice follows logging order rather than Id order.
            foreach (var act in new[] { new ActivityContainer { Id = new Guid("9aaaaaaa-0000-0000-0000-000000000000"), Name = "first", ActivityType = ActivityTypes.Archive }, later })
            {
                db.LogStartProcessStep(null, DbSettings, docProcess, act, "Service", false, act.Name + ".xml");
                db.LogEndProcessStep(null, DbSettings, docProcess, ActivityStates.Ok, ActivityStates.Ok);
            }

            Assert.True(db.RollBackToLastState(docProcess, DbSettings));
            DateTime read;
            using (var context = Db())
            {
                var process = context.Processes.Single();
                Assert.Equal((later.Id, "later.xml"), (process.NextActivityId, process.ExternalProcessObjectPath));
                read = process.LastUpdateTime.Value;
            }

            // The extra arguments carry a reason and a user, and the state change is stored as a
            // MonitorAction step with that user.
            Assert.True(db.UpdateStateChanged(null, DbSettings, docProcess.ProcessId, ActivityStates.Suspended, 0, 0, read, DateTime.Now, false, "held", "tester"));
            using var db2 = Db();
            Assert.Equal("tester", db2.ProcessSteps.Single(p => p.ActivityType == ActivityTypes.MonitorAction).User);
        }

        [Fact]
        public void SyncThatCannotStoreANewProjectOrAccountFails()
        {
            Register();
            // A read-only connection makes every write fail.
            DbSettings.ConnectionString += ";Mode=ReadOnly";
            // A second enabled account has to be stored, so synchronization throws
            // UpdateDbException.
            CEBaseSettings.AccountList.Add(new BaseAccountSettings { Name = "second", Enabled = true, AccountType = AccountTypes.FileSystem, HostName = root });
            Assert.Throws<CEImport.Exceptions.UpdateDbException>(() => db.SynchronizeDatabase(settings));

            // A new loaded configuration id also makes synchronization throw.
            Global.LoadedConfigId = Guid.NewGuid();
            Assert.Throws<CEImport.Exceptions.UpdateDbException>(() => db.SynchronizeDatabase(settings));
        }

        [Fact]
        public void ConnectionStringValidation()
        {
            // A server data source without a database gives the error "Database not set".
            Assert.Contains("Invalid connection string: Database not set", new DataBaseSettings { ConnectionString = "Data Source=sql01;Integrated Security=True" }.Validate(null).Select(p => p.ErrString));
            Directory.CreateDirectory(root);
            Assert.Empty(new DataBaseSettings { ConnectionString = "Data Source=" + Path.Combine(root, "v.db") }.Validate(null));
            // A file path whose folder does not exist gives exactly one error.
            Assert.StartsWith("Invalid connection string: ", new DataBaseSettings { ConnectionString = "Data Source=" + Path.Combine(root, "no", "v.db") }.Validate(null).Single().ErrString);
        }

        public void Dispose()
        {
            // Pooled connections keep r.db open, which would make the recursive delete fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }
    }
}
