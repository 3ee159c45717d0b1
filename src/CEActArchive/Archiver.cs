using CEActArchive.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActArchive
{
    /// <summary>
    /// Copies a batch to an archive folder: the imported message (when the batch came from a mail)
    /// and the files of its documents. Archived names start with the batch's process id, so no batch
    /// reuses the name of an earlier one; an existing name gets a number, so nothing is overwritten.
    /// </summary>
    public class Archiver : ActivityBase
    {
        public Archiver(IProgress<ProgressMessage> progress, int processId, CancellationToken ct = default) : base(progress, processId, ct)
        {
        }

        public IFieldPopulator FieldPop { get; set; }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            FieldPop = pop;
            var folder = ArchiveFolder(docProcess, (ArchiveSettings)settings);
            ArchiveMessage(docProcess, folder);
            // The batch's structures record the archived files, so that the archive purge finds them.
            var batch = new StatsExportBatch();
            foreach (var file in docProcess.CurrentExportDocuments.Where(p => p.CanExecuteDocument).SelectMany(p => p.Media).Select(p => p.FileName).Where(File.Exists).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                var target = FreeName(folder, processId + "_" + Path.GetFileName(file));
                File.Copy(file, target);
                batch.StatsExportDocs.Add(new StatsExportDoc { ArchivedOrgPage = target });
            }
            docProcess.BatchStructures.Add(batch);
            progress?.Report(new ProgressMessage("Batch archived to " + folder, processId));
        }

        /// <summary>Archives the message of a failed batch; nothing happens without an enabled error archive.</summary>
        public void ArchiveMessageError(IDocumentProcess docProcess, ArchiveSettingsError settings)
        {
            if (settings == null || settings.IsDefault)
            {
                return;
            }
            var folder = ArchiveFolder(docProcess, settings);
            if (ArchiveMessage(docProcess, folder))
            {
                progress?.Report(new ProgressMessage("Failed message archived to " + folder, processId));
            }
        }

        string ArchiveFolder(IDocumentProcess docProcess, ArchiveSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.ArchivePath))
            {
                throw new Exception("Archive profile '" + settings.Name + "' has no archive path");
            }
            var folder = FieldPop == null ? settings.ArchivePath : FieldPop.ConvertPath(settings.ArchivePath, docProcess);
            Directory.CreateDirectory(folder);
            return folder;
        }

        bool ArchiveMessage(IDocumentProcess docProcess, string folder)
        {
            var message = docProcess.CurrentMessagePath;
            if (!File.Exists(message))
            {
                return false;
            }
            var target = FreeName(folder, processId + "_" + Path.GetFileName(message));
            File.Copy(message, target);
            docProcess.ArchivedImportObjectFileName = target;
            return true;
        }

        static string FreeName(string folder, string fileName)
        {
            var path = Path.Combine(folder, fileName);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + "_" + i + Path.GetExtension(fileName));
            }
            return path;
        }
    }
}
