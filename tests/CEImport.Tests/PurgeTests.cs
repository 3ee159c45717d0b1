/*
 * Tests the private Importer.PurgeArchives, called through reflection with a fresh
 * ReportDataHandler. The first test seeds database rows and archive files directly. The second
 * produces them through real imports with an Archive activity. Records older than PurgeMonths are
 * removed only when PurgeServerId equals LicenseSettings.ServerId. The tests check deleted and
 * kept files, the remaining process rows and the single purge history entry.
 */
using System.Reflection;
using CEActArchive.Settings;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class PurgeTests
    {
        [Fact]
        public void PurgeOfSixMonthsRemovesOlderArchiveFilesAndProcessesAndRecordsHistory()
        {
            using var host = new TestHost();
            // Creates a file under archive whose content is its own name and returns its path.
            string Archived(string name)
            {
                string path = Path.Combine(host.Root, "archive", name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
                return path;
            }
            // With a 6-month limit, the 7-month-old process is past the cutoff and the 1-month-old
            // one is not.
            DateTime old = DateTime.Now.AddMonths(-7), recent = DateTime.Now.AddMonths(-1);
            string[] oldFiles = { Archived("old.eml"), Archived("old-page.pdf"), Archived("old-doc.pdf") };
            string recentFile = Archived("new.eml");
            using (var db = host.Db())
            {
                // The old process references all three old files: the message through its batch,
                // the page through its document, and the archived document through an
                // ArchivedDocStruct.
                var oldDoc = new StatsExportDoc { ArchivedOrgPage = oldFiles[1] };
                db.StatsProcesses.Add(new StatsProcess { Id = 1, StartProcessTime = old, StatsExportBatches = { new StatsExportBatch { ArchivedMessageFileName = oldFiles[0], StatsExportDocs = { oldDoc } } } });
                db.StatsProcesses.Add(new StatsProcess { Id = 2, StartProcessTime = recent, StatsExportBatches = { new StatsExportBatch { ArchivedMessageFileName = recentFile } } });
                db.Processes.AddRange(new Process { StartProcessTime = old }, new Process { StartProcessTime = recent });
                // This save assigns oldDoc.Id, which the ArchivedDocStruct row needs before it can
                // be added.
                db.SaveChanges();
                db.ArchivedDocStructs.Add(new ArchivedDocStruct { BaseDocStructId = oldDoc.Id, ArchivedDoc = oldFiles[2] });
                db.SaveChanges();
            }
            var purge = host.Settings.ArchivePurgeSettings;
            purge.IsPurgeDatabase = purge.IsPurgeArchivedFiles = purge.IsPurgeArchivedMessage = true;
            purge.PurgeMonths = 6;
            // A random server id differs from this server's, so the first purge removes nothing.
            purge.PurgeServerId = Guid.NewGuid();
            var run = typeof(Importer).GetMethod("PurgeArchives", BindingFlags.NonPublic | BindingFlags.Instance);
            var handler = new ReportDataHandler(null, host.Progress, host.Cts.Token);

            run.Invoke(host.Importer, new object[] { handler });
            Assert.All(oldFiles, p => Assert.True(File.Exists(p)));

            // With this server's id, the purge runs.
            purge.PurgeServerId = LicenseSettings.ServerId;
            run.Invoke(host.Importer, new object[] { handler });

            Assert.All(oldFiles, p => Assert.False(File.Exists(p)));
            Assert.True(File.Exists(recentFile));
            using (var db = host.Db())
            {
                Assert.Equal(recent, Assert.Single(db.Processes).StartProcessTime);
                var history = Assert.Single(db.PurgeHistories);
                Assert.True(history.PurgeSuccess);
                // The three old files are counted, and exactly one record is reported as purged.
                Assert.Equal(3, history.FilesPurged);
                Assert.Equal(1, history.RecordsPurged);
            }
            // The purge keeps the running configuration's account and workflow rows: imports go on.
            string file = host.AddFile("after-purge.txt");
            host.ImportFileSystem();
            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
        }

        [Fact]
        public void ArchivedFilesOfAnOldBatchArePurgedAndThoseOfARecentOneKept()
        {
            // archive is assigned inside the configure callback, so it holds the archive path by
            // the time it is read below.
            string archive = null;
            using var host = new TestHost(configure: h => h.AddActivity(ActivityTypes.Archive,
                new ArchiveSettingsImported { Name = "arch", ArchivePath = archive = Path.Combine(h.Root, "archive") }, ProfilesCollection.ArchiveSettingsImportedProfiles));
            host.AddFile("old.txt", "old");
            host.ImportFileSystem();
            using (var db = host.Db())
            {
                // Backdating the first import's process 8 months places its archived batch past
                // the 6-month limit.
                db.StatsProcesses.Single().StartProcessTime = DateTime.Now.AddMonths(-8);
                db.SaveChanges();
            }
            host.AddFile("new.txt", "new");
            host.ImportFileSystem();
            var purge = host.Settings.ArchivePurgeSettings;
            purge.IsPurgeArchivedFiles = true;
            purge.PurgeMonths = 6;
            purge.PurgeServerId = LicenseSettings.ServerId;

            // Each purge gets its own ReportDataHandler.
            void Purge() => typeof(Importer).GetMethod("PurgeArchives", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, new object[] { new ReportDataHandler(null, host.Progress, host.Cts.Token) });

            Purge();
            // Only the recent import's archived file survives, as shown by its content.
            Assert.Equal("new", File.ReadAllText(Assert.Single(Directory.GetFiles(archive))));
            // A batch archived after the purge never takes the purged batch's name, so the next purge keeps it.
            host.AddFile("newer.txt", "newer");
            host.ImportFileSystem();
            Purge();
            // After the second purge, both recent files are still present.
            Assert.Equal(new[] { "new", "newer" }, Directory.GetFiles(archive).Select(File.ReadAllText).OrderBy(p => p));
        }
    }
}
