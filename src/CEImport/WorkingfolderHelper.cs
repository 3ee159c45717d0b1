/*
 * Finds working folders, result zips and zip part files on disk, decides which are stale, and
 * deletes them. Each Generate method first scans the file system into instance objects and then
 * sets IsDelete. For folders and result zips it also sets ProcessId by matching their paths
 * against process records read through SqlDbContext; zip parts are judged by file age alone.
 * Cleanup takes these marked lists and deletes the flagged items, so the Generate methods must run
 * first. It refuses to run unless at least two working folders were linked to a process, and it
 * reports delete failures through the progress callback instead of throwing.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using CEStructures;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace CEImport
{
    /// <summary>
    /// One candidate working folder. ProcessId and IsDelete stay unset until
    /// ValidateWorkingFoldersInDb fills them; Size is in KB and stays 0 unless sizes were
    /// requested.
    /// </summary>
    public class WorkingFolderInstance
    {
        public string Path { get; set; } = null!;
        public int? ProcessId { get; set; }
        public DateTime LastWriteTime { get; set; }
        public bool IsDelete { get; set; }
        public int Size { get; set; }
    }

    /// <summary>
    /// One result zip or zip part file; the download fields are filled only for result zips found
    /// in the statistics table.
    /// </summary>
    public class DownloadExportInstance
    {
        public string Path { get; set; } = null!;
        public int? ProcessId { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime? LastDownloadTime { get; set; }
        public string? LastDownloadUser { get; set; }
        public bool IsDelete { get; set; }
        public int Size { get; set; }
    }

    public class CleanupHelper
    {
        private Settings.DataBaseSettings _dbSettings;
        private IProgress<ProgressMessage> _progress;
        /// <summary>
        /// The settings supply the connection string for each validation context; progress receives
        /// one message per deletion attempt and one per failure.
        /// </summary>
        public CleanupHelper(Settings.DataBaseSettings dbSettings, IProgress<ProgressMessage> progress)
        {
            _dbSettings = dbSettings;
            _progress = progress;
        }
        /// <summary>
        /// Scans, then validates, so the returned folders already carry ProcessId and IsDelete,
        /// ready for Cleanup.
        /// </summary>
        public List<WorkingFolderInstance> GenerateWorkingFolderInstances(string root, bool addSize)
        {
            List<WorkingFolderInstance> folders = GetAllWorkingFolders(root, addSize);
            ValidateWorkingFoldersInDb(folders);
            return folders;
        }
        public List<DownloadExportInstance> GenerateDownloadExportInstances(List<string> resultFolders, bool addSize)
        {
            List<DownloadExportInstance> zips = GetAllResultZipFiles(resultFolders, addSize);
            ValidateResultZipsInDb(zips);
            return zips;
        }
        /// <summary>
        /// Parts are judged by last write time only, with no database access.
        /// </summary>
        public List<DownloadExportInstance> GenerateDownloadZipPartInstances(List<string> resultFolders, bool addSize)
        {
            List<DownloadExportInstance> zipParts = GetAllResultZipPartialFiles(resultFolders, addSize);
            ValidateZipParts(zipParts);
            return zipParts;
        }
        /// <summary>
        /// Expects the lists built by the Generate methods. Folders are handled before zips and zip
        /// parts, and one failed delete does not stop the rest.
        /// </summary>
        public void Cleanup(List<WorkingFolderInstance> workingFolders, List<DownloadExportInstance> zips, List<DownloadExportInstance> zipParts, string rootWorkingFolder)
        {
            // If there are less than 2 workingfolders containing a process, throw exception
            if (workingFolders.Any())
            {
                // Guards against wrong database or folder settings. If no folder matched a
                // process, every old folder would be flagged; for example, with 10 folders and
                // only 1 linked, the method throws before deleting anything. An empty folder list
                // skips this check.
                if (workingFolders.Where(p => p.ProcessId.HasValue).Count() < 2)
                {
                    throw new Exception("Cleanup will not be executed as atleast 2 working folders with an existing process must exist. " +
                        "Please make sure database and working folder settings are set correctly.");
                }
            }

            // Only the root's last path segment is kept, so the climb below stops at any ancestor
            // with that name.
            string rootName = new DirectoryInfo(rootWorkingFolder).Name;
            foreach (WorkingFolderInstance folder in workingFolders.Where(p => p.IsDelete))
            {
                DeleteFolderChainUpToWorking(folder.Path, rootName);
            }
            foreach (DownloadExportInstance zip in zips.Where(p => p.IsDelete))
            {
                try
                {
                    _progress.Report(new ProgressMessage($"Deleting export zip: {zip.Path}"));
                    File.Delete(zip.Path);
                }
                catch (Exception ex)
                {
                    _progress.Report(new ProgressMessage($"Error deleting export zip {zip.Path}: {ex.Message}"));
                }
            }
            foreach (DownloadExportInstance zip in zipParts.Where(p => p.IsDelete))
            {
                try
                {
                    _progress.Report(new ProgressMessage($"Deleting export zip part: {zip.Path}"));
                    File.Delete(zip.Path);
                }
                catch (Exception ex)
                {
                    _progress.Report(new ProgressMessage($"Error deleting export zip part {zip.Path}: {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Deletes the working folder together with parent folders that would be left empty. It
        /// never climbs to the folder named like the root, nor more than three levels above the
        /// start.
        /// </summary>
        private void DeleteFolderChainUpToWorking(string startPath, string rootFolderName)
        {
            var startDir = new DirectoryInfo(startPath);
            if (!startDir.Exists)
            {
                _progress.Report(new ProgressMessage($"Folder {startPath} does not exist."));
                return;
            }

            // 1) Determine highest removable folder (climb upwards until siblings exist or hit working root)
            DirectoryInfo candidate = startDir;
            DirectoryInfo parent = candidate.Parent;
            // Caps the climb at three steps. For the layout root/account/session/message/0 this
            // reaches the account folder at most.
            int guard = 0;

            // climb branching
            while (parent != null &&
                   !string.Equals(parent.Name, rootFolderName, StringComparison.OrdinalIgnoreCase) &&
                   guard++ < 3)
            {
                // if parent has any other sibling (file or directory) keep current candidate as top to delete
                var siblings = parent.GetFileSystemInfos()
                                      .Where(x => !string.Equals(x.FullName, candidate.FullName, StringComparison.OrdinalIgnoreCase))
                                      .ToArray();
                // Any other entry, file or folder, means the parent is still in use, so the
                // current candidate is the top to delete.
                if (siblings.Length > 0)
                    break;

                // move one level up
                candidate = parent;
                // Example: start at .../acc/sess/msg/0, where msg holds only 0 and sess holds msg
                // plus another message folder. The loop moves the candidate up to msg, then finds
                // a sibling under sess, so msg is deleted along with its 0 subfolder.
                parent = candidate.Parent;
            }

            // delete chain upward (from candidate to just below working root)
            try
            {
                _progress.Report(new ProgressMessage($"Deleting working folder: {candidate.FullName}"));
                // The recursive delete removes the candidate's whole subtree.
                candidate.Delete(true);
            }
            catch (Exception ex)
            {
                _progress.Report(new ProgressMessage($"Error deleting {candidate.FullName}: {ex.Message}"));
            }
        }

        private List<WorkingFolderInstance> GetAllWorkingFolders(string root, bool addSize)
        {
            var workingFolders = new List<WorkingFolderInstance>();

            // A missing root yields an empty list, which Cleanup treats as nothing to check or
            // delete.
            if (!Directory.Exists(root)) return workingFolders;

            // Session folder names are eight hex digits, a dash and more hex digits; message
            // folder names end in _0_20 followed by 15 digits. Non-matching folders at either
            // level are skipped.
            var sessionFolderRegex = new Regex("^[0-9a-fA-F]{8}-[0-9a-fA-F]+$");
            var messageFolderRegex = new Regex(@"^.+_0_20\d{15}$");

            foreach (var accountFolder in Directory.GetDirectories(root))
            {
                foreach (var sessionFolder in Directory.GetDirectories(accountFolder))
                {
                    if (!sessionFolderRegex.IsMatch(Path.GetFileName(sessionFolder))) continue;                    
                    foreach (var messageFolder in Directory.GetDirectories(sessionFolder))
                    {
                        if (!messageFolderRegex.IsMatch(Path.GetFileName(messageFolder))) continue;

                        // Only a subfolder named 0 inside a message folder counts as a working
                        // folder; message folders without one add nothing.
                        string workingFolder = Path.Combine(messageFolder, "0");                        
                        if (Directory.Exists(workingFolder))
                        {
                            int folderSize = 0;
                            if (addSize)
                            {
                                folderSize = GetFolderSizeInKB(workingFolder);
                            }
                            DateTime lastWriteTime = Directory.GetLastWriteTime(workingFolder);
                            workingFolders.Add(new WorkingFolderInstance()
                            {
                                Path = workingFolder,
                                LastWriteTime = lastWriteTime,
                                Size = folderSize
                            });
                        }
                    }
                }
            }

            return workingFolders;
        }

        private List<DownloadExportInstance> GetAllResultZipFiles(List<string> resultFolders, bool addSize)
        {
            var zips = new List<DownloadExportInstance>();

            // Only names like Result_{12345678}.zip (eight digits in braces) count, compared
            // ignoring case. Missing result folders are skipped.
            var zipRegex = new Regex(@"^Result_\{\d{8}\}\.zip$", RegexOptions.IgnoreCase);
            foreach (var dir in resultFolders)
            {
                if (!Directory.Exists(dir)) continue;

                foreach (var file in Directory.GetFiles(dir, "*.zip"))
                {
                    string fileName = Path.GetFileName(file);

                    if (zipRegex.IsMatch(fileName))
                    {
                        int fileSize = 0;
                        if (addSize)
                        {
                            var fi = new FileInfo(file);
                            // Size in KB is truncated, so 2560 bytes gives 2.5 and becomes 2.
                            fileSize = (int)(fi.Length / 1024.0);
                        }
                        zips.Add(new DownloadExportInstance()
                        {
                            Path = file,
                            LastWriteTime = File.GetLastWriteTime(file),
                            Size = fileSize
                        });
                    }
                }
            }
            return zips;
        }

        public List<DownloadExportInstance> GetAllResultZipPartialFiles(List<string> resultFolders, bool addSize)
        {
            var zips = new List<DownloadExportInstance>();
            // Matches a GUID-shaped file name ending in .zip or in .z plus two digits, such as
            // .z01.
            Regex zipPartsRegexGuid = new Regex(@"^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\.(zip|z\d{2})$", RegexOptions.IgnoreCase);

            foreach (var dir in resultFolders)
            {
                if (!Directory.Exists(dir)) continue;

                foreach (var file in Directory.GetFiles(dir))
                {
                    string fileName = Path.GetFileName(file);

                    if (zipPartsRegexGuid.IsMatch(fileName))
                    {
                        int fileSize = 0;
                        if (addSize)
                        {
                            var fi = new FileInfo(file);
                            fileSize = (int)(fi.Length / 1024.0);
                        }
                        zips.Add(new DownloadExportInstance()
                        {
                            Path = file,
                            LastWriteTime = File.GetLastWriteTime(file),
                            Size = fileSize
                        });
                    }
                }
            }
            return zips;
        }

        private void ValidateWorkingFoldersInDb(List<WorkingFolderInstance> folders)
        {
            try
            {
                using (var dbContext = GetDbContext(_dbSettings, _dbSettings.ConnectionString))
                {
                    foreach (WorkingFolderInstance folder in folders)
                    {
                        // Matching is a case-insensitive substring test. A process whose external
                        // object path contains the folder path claims the folder; failing that,
                        // any process with a step whose object path contains it does.
                        Process process = dbContext.Processes.Where(p => p.ExternalProcessObjectPath.ToLower().Contains(folder.Path.ToLower()))
                            .FirstOrDefault();
                        if (process == null)
                        {
                            process = dbContext.Processes.Where(p => p.ProcessSteps.Any(s => s.ObjectPath.ToLower().Contains(folder.Path.ToLower())))
                            .FirstOrDefault();
                        }
                        if (process != null)
                        {
                            // A linked folder is never deleted, whatever its age.
                            folder.ProcessId = process.Id;
                            folder.IsDelete = false;
                        }
                        else
                        {
                            // working folder contains no process anymore, delete after 1 day
                            if(folder.LastWriteTime < DateTime.Now.AddDays(-1))
                            {
                                // An unlinked folder is flagged only once it was last written more
                                // than a day ago; newer ones keep IsDelete false.
                                folder.IsDelete = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void ValidateResultZipsInDb(List<DownloadExportInstance> zips)
        {
            try
            {
                using (var dbContext = GetDbContext(_dbSettings, _dbSettings.ConnectionString))
                {
                    foreach (DownloadExportInstance zip in zips)
                    {
                        // Takes the first statistics record whose result path contains the zip
                        // path, ignoring case; zips with no record keep IsDelete false.
                        var process = dbContext.StatsProcesses.FirstOrDefault(p => p.ProcessResultPath.ToLower().Contains(zip.Path.ToLower()));
                        if (process != null)
                        {
                            zip.ProcessId = process.Id;
                            zip.LastDownloadTime = process.ProcessResultRemovedTime;
                            zip.LastDownloadUser = process.ProcessResultRemovedByUser;
                            // last download more then 6 weeks ago, delete
                            if (process.ProcessResultRemovedTime != null && (process.ProcessResultRemovedTime < DateTime.Now.AddDays(-42)))
                            {
                                // Flagged only when the result was removed more than 42 days ago;
                                // a null removal time keeps the zip.
                                zip.IsDelete = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void ValidateZipParts(List<DownloadExportInstance> zipParts)
        {
            try
            {
                foreach (DownloadExportInstance zip in zipParts)
                {
                    // Part files should be processed (zip build) within one day, delete after 1 day
                    if (zip.LastWriteTime < DateTime.Now.AddDays(-1))
                    {
                        // Example: a part last written 30 hours ago is flagged, while one written
                        // 5 hours ago is kept.
                        zip.IsDelete = true;
                    }
                }
                       
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Sums the length of every file under the folder, recursively, leaving out files whose
        /// length cannot be read. Throws if the folder is missing. Returns KB truncated to int.
        /// </summary>
        private int GetFolderSizeInKB(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"Folder \"{folderPath}\" does not exist.");
            }

            long size = 0;
            string[] files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);

            foreach (string file in files)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(file);
                    size += fileInfo.Length;
                }
                catch (Exception)
                {
                    //error getting size, just continue
                }
            }

            return (int)(size / 1024.0);
        }

        protected SqlDbContext GetDbContext(Settings.DataBaseSettings dbSettings)
        {
            // Uses the settings' own connection string.
            return GetDbContext(dbSettings, dbSettings.ConnectionString);
        }
        protected SqlDbContext GetDbContext(Settings.DataBaseSettings dbSettings, string connectionString)
        {
            // Each call builds a new context with default options and the given connection string.
            // The caller owns it and must dispose it, as the validation methods do with using.
            DbContextOptions<SqlDbContext> dbContextOptions = new DbContextOptions<SqlDbContext>();
            return new SqlDbContext(dbContextOptions) { ConnString = connectionString };
        }
    }
}
