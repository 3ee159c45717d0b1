/*
 * Tests CleanupHelper on three batch working folders and two result zips, with a SQLite database
 * deciding which ones are still in use. The first cleanup pass sees only one running batch
 * referenced and must throw without deleting anything. Once a second reference is stored, the next
 * pass must remove only the finished folder and the old zip.
 */
using CECommon.Structures;
using CEImport.Settings;
using CEStructures;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CEImport.Tests
{
    /// <summary>
    /// Placed in the "Global" collection, so xUnit never runs it in parallel with other classes in
    /// that collection.
    /// </summary>
    [Collection("Global")]
    public class CleanupTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("cleanup").FullName;

        /// <summary>
        /// Pooled SQLite connections are cleared first, so the database file inside the temp
        /// directory is no longer held open when the directory is deleted.
        /// </summary>
        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each call creates its own working folder for the same account and index; three calls
        /// later yield three folder instances.
        /// </summary>
        BaseDocumentProcess Batch()
        {
            var batch = new BaseDocumentProcess();
            batch.GenerateWorkingFolder(Path.Combine(dir, "Working"), "Account1", "0");
            return batch;
        }

        [Fact]
        public void FinishedBatchFolderAndOldDownloadedZipGoRunningOnesStay()
        {
            var db = new DataBaseSettings { ConnectionString = "Data Source=" + Path.Combine(dir, "r.db") };
            var root = Path.Combine(dir, "Working");
            var results = Path.Combine(dir, "Results");
            Directory.CreateDirectory(results);
            BaseDocumentProcess finished = Batch(), running1 = Batch(), running2 = Batch();
            // Only this folder is aged by two days; the two running folders keep a current time
            // and are protected by database records instead.
            Directory.SetLastWriteTime(finished.MsgWorkingFolder, DateTime.Now.AddDays(-2));
            string oldZip = Path.Combine(results, "Result_{00000007}.zip"), newZip = Path.Combine(results, "Result_{00000008}.zip");
            File.WriteAllText(oldZip, "");
            File.WriteAllText(newZip, "");

            using (var ctx = new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = db.ConnectionString })
            {
                ctx.Processes.Add(new Process { ExternalProcessObjectPath = Path.Combine(running1.ApiImportFolder, "batch.json") });
                // Record 7's removal time lies fifty days back, so its zip is due for removal;
                // record 8 has no removal time, so its zip must stay.
                ctx.StatsProcesses.Add(new StatsProcess { Id = 7, ProcessResultPath = oldZip, ProcessResultRemovedTime = DateTime.Now.AddDays(-50) });
                ctx.StatsProcesses.Add(new StatsProcess { Id = 8, ProcessResultPath = newZip });
                ctx.SaveChanges();
            }
            var helper = new CleanupHelper(db, new Progress<ProgressMessage>());
            var folders = helper.GenerateWorkingFolderInstances(root, false);
            Assert.Equal(3, folders.Count);
            // Only the first running batch is referenced at this point; the pass is required to
            // fail and to leave even the finished folder in place.
            Assert.ThrowsAny<Exception>(() => helper.Cleanup(folders, new(), new(), root));
            Assert.True(Directory.Exists(finished.MsgWorkingFolder));

            using (var ctx = new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = db.ConnectionString })
            {
                var p = new Process();
                // The step's object path points into the second running batch's states folder,
                // which gives that batch a database reference as well.
                p.ProcessSteps.Add(new ProcessStep { Process = p, ObjectPath = Path.Combine(running2.BatchStatesFolder, "1_Step.json") });
                ctx.Processes.Add(p);
                ctx.SaveChanges();
            }
            folders = helper.GenerateWorkingFolderInstances(root, false);
            helper.Cleanup(folders, helper.GenerateDownloadExportInstances(new() { results }, false), new(), root);

            Assert.False(Directory.Exists(finished.SessionWorkingFolder));
            Assert.True(Directory.Exists(running1.MsgWorkingFolder));
            Assert.True(Directory.Exists(running2.MsgWorkingFolder));
            Assert.False(File.Exists(oldZip));
            Assert.True(File.Exists(newZip));
        }
    }
}
