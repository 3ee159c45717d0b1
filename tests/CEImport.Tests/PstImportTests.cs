/*
 * Tests PstConnector on .pst files that the tests write as zip archives, where each entry path is
 * a folder name followed by an .eml message. Each file is marked .bsy before PstConnector.Import
 * runs on it. The tests then check the marker the file ends with, the archive's remaining entries
 * and the process rows in the database. Messages and completion settings come from the helpers in
 * EwsImportTests.
 */
using System.IO.Compression;
using CECommon;
using CECommon.Structures;
using CEImport.BaseConnectors;
using CEImport.Settings;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class PstImportTests
    {
        /// <summary>
        /// Writes one message as a new zip entry. The using block closes the entry stream before
        /// the next entry is created, as a ZipArchive in Create mode allows only one open entry
        /// stream at a time.
        /// </summary>
        private static void Add(ZipArchive zip, string name, MimeKit.MimeMessage mail)
        {
            using var s = zip.CreateEntry(name).Open();
            mail.WriteTo(s);
        }

        [Fact]
        public void PstStoreIsImportedToImpAndUnreadableStoreToErr()
        {
            using var host = new TestHost(AccountTypes.Pst, h =>
            {
                h.Account.MailFolders.AddRange(new[] { "Inbox", "Archive" });
                // Completion deletes each imported message permanently, which is why the archive
                // is expected to end up empty.
                EwsImportTests.Completion(h, FinalizeLogic.DeletePermanently);
            });
            string pst = Path.Combine(host.InFolder, "a.pst"), bad = Path.Combine(host.InFolder, "b.pst");
            using (var zip = ZipFile.Open(pst, ZipArchiveMode.Create))
            {
                Add(zip, "Inbox/1.eml", EwsImportTests.Mail("one", new DateTime(2026, 2, 1)));
                Add(zip, "Archive/2.eml", EwsImportTests.Mail("two", new DateTime(2026, 2, 2)));
            }
            // This file is not a zip archive, so it cannot be opened as a store.
            File.WriteAllText(bad, "not a store");

            var files = host.Importer.ListPstFiles(host.Account, host.Account.HostName);
            // Files are listed in name order, so index 0 is a.pst and index 1 is b.pst.
            Assert.Equal(new[] { "a.pst", "b.pst" }, files.Select(p => p.Name));
            for (int i = 0; i < files.Count; i++)
            {
                // Import is handed a file that already carries its .bsy marker, and the test later
                // checks that no such marker remains.
                File.Create(files[i].FullName + ".bsy").Dispose();
                new PstConnector(host.Importer, false, host.Progress, host.Cts.Token).Import(host.Account, i, true, "", new List<ImportedObject>(), files[i].FullName);
            }

            // The readable store ends with an .imp marker and the unreadable one with .err.
            Assert.True(File.Exists(pst + ".imp"), string.Join("\n", host.Log));
            Assert.True(File.Exists(bad + ".err"));
            Assert.Empty(Directory.GetFiles(host.InFolder, "*.bsy"));
            using (var zip = ZipFile.OpenRead(pst))
            {
                // Every message entry was deleted from the store.
                Assert.Empty(zip.Entries);
            }
            using var db = host.Db();
            Assert.Equal(2, db.StatsProcesses.Count(p => p.ObjectDeleted));
            // After import, neither file is listed again because both now carry a final marker.
            Assert.Empty(host.Importer.ListPstFiles(host.Account, host.Account.HostName));
        }

        [Fact]
        public void MessageMarkedReadIsThenMovedToTheProcessedFolder()
        {
            using var host = new TestHost(AccountTypes.Pst, h =>
            {
                h.Account.MailFolders.Add("Inbox");
                EwsImportTests.Completion(h);
                // The single completion profile is set to mark messages read before they are
                // moved.
                ProfilesCollection.CompletionProcessedSettingsProfiles.OfType<CompletionProcessedSettings>().Single().SetAsRead = true;
            });
            string pst = Path.Combine(host.InFolder, "a.pst");
            using (var zip = ZipFile.Open(pst, ZipArchiveMode.Create))
            {
                Add(zip, "Inbox/1.eml", EwsImportTests.Mail("one", new DateTime(2026, 2, 1)));
                // A directory entry creates the Processed folder that the message is moved into.
                zip.CreateEntry("Processed/");
            }
            File.Create(pst + ".bsy").Dispose();

            new PstConnector(host.Importer, false, host.Progress, host.Cts.Token).Import(host.Account, 0, true, "", new List<ImportedObject>(), pst);

            using (var zip = ZipFile.OpenRead(pst))
            {
                // Exactly one message remains; it now sits under Processed/, and a companion .read
                // entry records that it was marked read.
                var moved = Assert.Single(zip.Entries, p => p.FullName.EndsWith(".eml"));
                Assert.StartsWith("Processed/", moved.FullName, StringComparison.Ordinal);
                Assert.NotNull(zip.GetEntry(moved.FullName + ".read"));
            }
            using var db = host.Db();
            Assert.Equal(ProcessStates.Processed, db.StatsProcesses.Single().ProcessState);
        }
    }
}
