/*
 * Lists local file-system items that are ready for import and performs the file operations and
 * marker-file bookkeeping around an import. Items are found in four ways: a quiet period since the
 * last write, a matching .rdy marker, a regex on XML file names, or a scripted class. Most
 * listings sort by name or creation time and throw on any other sort type. Most also skip locked
 * items through IsFileLocked and keep only names matching the account's anchored FileNamePattern
 * and ParentPathPattern. The .bsy, .imp, .err and .erp marker files sit beside an item under its
 * name plus the suffix, and they exclude that item from later date-modified listings.
 */
using CECommon;
using CECommon.Structures;
using CEScriptObjects;
using CEImport.Settings;
using CEImport.Triggers;
using Scripting = CEScripting.Scripting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CEImport
{
    public class FileSystemHandler : BaseHandler
    {

        public FileSystemHandler(IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
            : base(progress, ct, processId)
        {
            // Name under which this handler identifies itself.
            HandlerName = "File System";
        }

        /// <summary>
        /// Nothing to set up, because every method works on paths directly through System.IO.
        /// </summary>
        public override void Connect(BaseAccountSettings account)
        {
        }

        public override List<CEFileInfo> ListFoldersByDateModified(BaseAccountSettings account, string parentFolder)
        {
            var ret = new List<CEFileInfo>();
            var directoryInfo = new DirectoryInfo(parentFolder);
            // A folder qualifies only when its own extension is not one of the four state suffixes
            // and its last access is older than the trigger's minimum seconds. The cast assumes
            // the account's trigger is a TriggerDateModified.
            IEnumerable<DirectoryInfo> folderInfoArray = directoryInfo.GetDirectories("*", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Where(p => !p.Extension.Equals(".imp") && !p.Extension.Equals(".err") && !p.Extension.Equals(".erp") && !p.Extension.Equals(".bsy") && DateTime.Now.Subtract(p.LastAccessTime).TotalSeconds > (account.Trigger as TriggerDateModified).MinSecondsLastModified);

            // Orders candidates so that folders are reported in a stable sequence, either by name
            // or by creation time.
            switch (account.ImportSortType)
            {
                case FileImportSortTypes.FileName:
                    folderInfoArray = folderInfoArray.OrderBy(p => p.Name);
                    break;
                case FileImportSortTypes.DateCreated:
                    folderInfoArray = folderInfoArray.OrderBy(p => p.CreationTime);
                    break;
                default:
                    throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
            }
            foreach (var directoryStructure in folderInfoArray)
            {
                // A folder named X is skipped while X.imp, X.err, X.erp or X.bsy exists in its
                // parent directory. Those markers record that X was imported, failed, failed
                // permanently, or is being processed.
                if (directoryStructure.Parent.GetFiles(directoryStructure.Name + ".imp").Length == 0 && directoryStructure.Parent.GetFiles(directoryStructure.Name + ".err").Length == 0 && directoryStructure.Parent.GetFiles(directoryStructure.Name + ".erp").Length == 0 && directoryStructure.Parent.GetFiles(directoryStructure.Name + ".bsy").Length == 0)
                {
                    FileInfo[] fileInfoArray = null;
                    // The files inside the folder are sorted only so that the locked-file messages
                    // appear in that order.
                    switch (account.ImportSortType)
                    {
                        case FileImportSortTypes.FileName:
                            fileInfoArray = directoryStructure.GetFiles().OrderBy(p => p.Name).ToArray();
                            break;
                        case FileImportSortTypes.DateCreated:
                            fileInfoArray = directoryStructure.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                            break;
                        default:
                            throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
                    }
                    if (fileInfoArray.Any())
                    {
                        bool skipFolder = false;
                        // The loop does not stop at the first locked file, so every locked file in
                        // the folder gets its own message before the whole folder is skipped.
                        foreach (var file in fileInfoArray)
                        {
                            if (IsFileLocked(file.FullName))
                            {
                                progress.Report(new ProgressMessage("Folder has a locked file and will not be processed: " + file.FullName));
                                skipFolder = true;
                            }
                        }
                        if (!skipFolder)
                        {
                            // Size is the sum of the top-level files only, so files in nested
                            // subfolders are not counted.
                            ret.Add(new CEFileInfo(directoryStructure.FullName) { DateCreated = directoryStructure.CreationTime, DateModified = directoryStructure.LastWriteTime, Size = directoryStructure.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(fi => fi.Length) });
                        }
                    }
                    else if (Regex.IsMatch(directoryStructure.Name, @"\A" + account.FileNamePattern + @"\z", RegexOptions.IgnoreCase) && Regex.IsMatch(Path.GetDirectoryName(directoryStructure.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase))
                    {
                        // Empty folders are reported only when they would otherwise pass both
                        // pattern filters, which keeps unrelated empty folders out of the log.
                        progress.Report(new ProgressMessage("Folder is empty and will be ignored: " + directoryStructure.FullName));
                    }
                }
            }
            // The patterns are wrapped in \A and \z, so the whole name must match. For example,
            // "in.*" matches "Inbox" regardless of case but not "myInbox"; the parent-path pattern
            // is applied in the same way to the containing directory's full path.
            return ret.Where(p => Regex.IsMatch(p.Name, @"\A" + account.FileNamePattern + @"\z", RegexOptions.IgnoreCase) && Regex.IsMatch(Path.GetDirectoryName(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase)).ToList();
        }

        public override List<CEFileInfo> ListFoldersByTriggerSimple(BaseAccountSettings account, string parentFolder)
        {
            var ret = new List<CEFileInfo>();
            var directoryInfo = new DirectoryInfo(parentFolder);
            // Each .rdy file marks the folder that carries its name without the extension, in the
            // same directory.
            FileInfo[] rdyFileInfoArray = directoryInfo.GetFiles("*.rdy", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            switch (account.ImportSortType)
            {
                case FileImportSortTypes.FileName:
                    rdyFileInfoArray = rdyFileInfoArray.OrderBy(p => p.Name).ToArray();
                    break;
                case FileImportSortTypes.DateCreated:
                    rdyFileInfoArray = rdyFileInfoArray.OrderBy(p => p.CreationTime).ToArray();
                    break;
                default:
                    throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
            }
            foreach (var rdyFileInfo in rdyFileInfoArray)
            {
                // For example, "batch1.rdy" looks up subfolders named "batch1". The base name is
                // used as a search pattern, so it could match more than one folder.
                DirectoryInfo[] markedFolders = rdyFileInfo.Directory.GetDirectories(Path.GetFileNameWithoutExtension(rdyFileInfo.Name));
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        markedFolders = markedFolders.OrderBy(p => p.Name).ToArray();
                        break;
                    case FileImportSortTypes.DateCreated:
                        markedFolders = markedFolders.OrderBy(p => p.CreationTime).ToArray();
                        break;
                    default:
                        throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
                }
                // A marker is used only when exactly one folder matches it; a missing or ambiguous
                // folder is skipped without a message.
                if (markedFolders.Count() == 1)
                {
                    // The dates and size are taken from the .rdy marker, not from the folder
                    // itself.
                    ret.Add(new CEFileInfo(markedFolders[0].FullName) { DateCreated = rdyFileInfo.CreationTime, DateModified = rdyFileInfo.LastWriteTime, Size = rdyFileInfo.Length });
                }
            }
            return ret.Where(p => Regex.IsMatch(p.Name, @"\A" + account.FileNamePattern + @"\z", RegexOptions.IgnoreCase) && Regex.IsMatch(Path.GetDirectoryName(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase)).ToList();
        }

        public override List<CEFileInfo> ListFilesByDateModified(BaseAccountSettings account, string parentFolder)
        {
            var ret = new List<CEFileInfo>();
            var triggerConfig = account.Trigger as TriggerDateModified;
            var directoryInfo = new DirectoryInfo(parentFolder);
            // In folder-as-object mode the parent folder itself is the import unit, and every file
            // in it is returned together.
            if (account.StructureType == StructureTypes.FolderAsObject)
            {
                if (triggerConfig != null || account.TriggerType == TriggerTypes.TriggerSimple)
                {
                    // In folder-as-object mode the whole folder is one object: it is taken only
                    // when nothing in it, files or subfolders, was written within the trigger's
                    // minimum seconds (a simple trigger's .rdy marker needs no minimum).
                    var fileInfoArray = directoryInfo.GetFileSystemInfos("*.*", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
                    if (!fileInfoArray.Any())
                    {
                        return ret;
                    }
                    var mostRecentModified = fileInfoArray.Max(p => p.LastWriteTime);
                    var now = DateTime.Now;
                    var secondsSinceModified = now.Subtract(mostRecentModified);
                    // When triggerConfig is null (simple trigger), the lifted comparison with null
                    // is false, so no waiting applies. For example, a last write 20 seconds ago
                    // with a 60-second minimum makes 20 < 60 true, so the folder is skipped this
                    // round.
                    if (secondsSinceModified.TotalSeconds < triggerConfig?.MinSecondsLastModified)
                    {
                        progress.Report(new ProgressMessage("Folder contains files that were recently modified and will be ignored this polling"));
                        // Removes the busy marker that sits beside the folder before returning an
                        // empty list.
                        if (File.Exists(parentFolder + ".bsy"))
                        {
                            File.Delete(parentFolder + ".bsy");
                        }
                        return ret;
                    }
                    switch (account.ImportSortType)
                    {
                        case FileImportSortTypes.FileName:
                            fileInfoArray = fileInfoArray.OrderBy(p => p.Name).ToList();
                            break;
                        case FileImportSortTypes.DateCreated:
                            fileInfoArray = fileInfoArray.OrderBy(p => p.CreationTime).ToList();
                            break;
                        default:
                            throw new System.Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
                    }
                    // Subfolder entries are skipped; with recursive import their files are listed
                    // themselves.
                    foreach (FileInfo file in fileInfoArray.OfType<FileInfo>())
                    {
                        if (!account.PreventLockedFileCheck)
                        {
                            if (IsFileLocked(file.FullName))
                            {
                                progress.Report(new ProgressMessage("File " + file.FullName + " is locked and folder cannot not be processed"));
                                // Returns a fresh empty list, dropping files already collected, so
                                // a single locked file holds back the whole folder.
                                return new List<CEFileInfo>();
                            }
                        }
                        // Case-insensitive by lowercasing, so "Thumbs.db" is excluded as well.
                        if (!file.Name.ToLower().Equals("thumbs.db"))
                        {
                            ret.Add(new CEFileInfo(file.FullName) { DateCreated = file.CreationTime, DateModified = file.LastWriteTime, Size = file.Length });
                        }
                    }
                    return ret;
                }
                // Folder-as-object mode only works with the date-modified and simple triggers.
                throw new NotSupportedException("Trigger type is not supported for folder structures");
            }
            else
            {
                // Only files remain here. Directory entries, .rdy markers and thumbs.db are
                // dropped before any state is computed.
                var fileInfoArray = directoryInfo.GetFileSystemInfos("*.*", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(p => !p.Attributes.HasFlag(FileAttributes.Directory))
                    .Where(p => !p.FullName.EndsWith(".rdy", StringComparison.OrdinalIgnoreCase) && !p.FullName.EndsWith("thumbs.db", StringComparison.OrdinalIgnoreCase)).ToList();
                // Stripping the four-character suffix yields the name of the file the marker
                // belongs to, so "C:\in\a.pdf.err" becomes "C:\in\a.pdf".
                var errFiles = fileInfoArray.Where(p => p.FullName.EndsWith(".err", StringComparison.OrdinalIgnoreCase)).Select(p => p.FullName.Substring(0, p.FullName.Length - 4)).ToList();
                var errPermFiles = fileInfoArray.Where(p => p.FullName.EndsWith(".erp", StringComparison.OrdinalIgnoreCase)).Select(p => p.FullName.Substring(0, p.FullName.Length - 4)).ToList();
                var bsyFiles = fileInfoArray.Where(p => p.FullName.EndsWith(".bsy", StringComparison.OrdinalIgnoreCase)).Select(p => p.FullName.Substring(0, p.FullName.Length - 4)).ToList();
                // A dictionary gives constant-time lookups when the .imp markers are removed
                // below. Dictionary.Add throws if the same base name is added twice.
                var dictImpFiles = new Dictionary<string, string>();
                foreach (var file in fileInfoArray)
                {
                    if (file.FullName.EndsWith(".imp", StringComparison.OrdinalIgnoreCase))
                    {
                        dictImpFiles.Add(file.FullName.Substring(0, file.FullName.Length - 4), "");
                    }
                }
                // The working list holds only real content files, without the state markers.
                var listFiles = fileInfoArray.Where(p => !p.FullName.EndsWith(".bsy", StringComparison.OrdinalIgnoreCase) && !p.FullName.EndsWith(".imp", StringComparison.OrdinalIgnoreCase) && !p.FullName.EndsWith(".err", StringComparison.OrdinalIgnoreCase) && !p.FullName.EndsWith(".erp", StringComparison.OrdinalIgnoreCase)).ToList();


                progress.Report(new ProgressMessage("Total files found: " + listFiles.Count().ToString()));
                progress.Report(new ProgressMessage("Total .imp files found: " + dictImpFiles.Count().ToString()));
                progress.Report(new ProgressMessage("Total .err files found: " + errFiles.Count().ToString()));
                progress.Report(new ProgressMessage("Total .erp files found: " + errPermFiles.Count().ToString()));
                progress.Report(new ProgressMessage("Total .bsy files found: " + bsyFiles.Count().ToString()));

                // The removals run in this order, so a file that has both an .imp and an .err
                // marker is counted only under .imp.
                var numExcludedImpFiles = listFiles.RemoveAll(p => dictImpFiles.ContainsKey(p.FullName));
                var numExcludedErrFiles = listFiles.RemoveAll(p => errFiles.Contains(p.FullName));
                var numExcludedErrPermFiles = listFiles.RemoveAll(p => errPermFiles.Contains(p.FullName));
                var numExcludedBsyFiles = listFiles.RemoveAll(p => bsyFiles.Contains(p.FullName));
                progress.Report(new ProgressMessage("Files in .imp state excluded: " + numExcludedImpFiles.ToString()));
                progress.Report(new ProgressMessage("Files in .err state excluded: " + numExcludedErrFiles.ToString()));
                progress.Report(new ProgressMessage("Files in .erp state excluded: " + numExcludedErrPermFiles.ToString()));
                progress.Report(new ProgressMessage("Files in .bsy state excluded: " + numExcludedBsyFiles.ToString()));
                progress.Report(new ProgressMessage("Unfiltered Files remaining: " + listFiles.Count.ToString()));

                // The file name pattern is checked against the bare name; the next filter checks
                // the parent pattern against the directory path.
                listFiles.RemoveAll(p => !Regex.IsMatch(p.Name, @"\A" + account.FileNamePattern + @"\z", RegexOptions.IgnoreCase));
                progress.Report(new ProgressMessage("Files remaining after filename filter: " + listFiles.Count.ToString()));
                listFiles.RemoveAll(p => !Regex.IsMatch(Path.GetDirectoryName(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase));
                progress.Report(new ProgressMessage("Files remaining after foldername filter: " + listFiles.Count.ToString()));
                // As for folders, a file written within the trigger's minimum seconds is left for a later polling.
                listFiles.RemoveAll(p => DateTime.Now.Subtract(p.LastWriteTime).TotalSeconds < triggerConfig?.MinSecondsLastModified);
                progress.Report(new ProgressMessage("Files remaining after date modified filter: " + listFiles.Count.ToString()));

                // Sorting runs after all filters so that only the surviving files are ordered.
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        listFiles = listFiles.OrderBy(p => p.Name).ToList();
                        break;
                    case FileImportSortTypes.DateCreated:
                        listFiles = listFiles.OrderBy(p => p.CreationTime).ToList();
                        break;
                    default:
                        throw new System.Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
                }

                progress.Report(new ProgressMessage("Generating CEFileInfos", 0, ProgressTypes.DEBUG));
                foreach (FileSystemInfo file in listFiles)
                {
                    //Exclude if the file is locked
                    if (!account.PreventLockedFileCheck)
                    {
                        if (IsFileLocked(file.FullName))
                        {
                            progress.Report(new ProgressMessage("File is locked and will not be processed: " + file.FullName));
                            continue;
                        }
                    }
                    if (!file.Name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase))
                    {
                        // FileSystemInfo has no Length, so a new FileInfo reads the size from
                        // disk.
                        ret.Add(new CEFileInfo(file.FullName) { DateCreated = file.CreationTime, DateModified = file.LastWriteTime, Size = new FileInfo(file.FullName).Length });
                    }
                }
            }
            progress.Report(new ProgressMessage("Starting file import", 0, ProgressTypes.DEBUG));
            return ret;
        }

        public override List<CEFileInfo> ListFilesByTriggerSimple(BaseAccountSettings account, string parentFolder)
        {
            var ret = new List<CEFileInfo>();
            var directoryInfo = new DirectoryInfo(parentFolder);
            // Each .rdy marker names the file it releases, for example "a.pdf.rdy" releasing
            // "a.pdf".
            FileInfo[] rdyFileInfoArray = directoryInfo.GetFiles("*.rdy", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            switch (account.ImportSortType)
            {
                case FileImportSortTypes.FileName:
                    rdyFileInfoArray = rdyFileInfoArray.OrderBy(p => p.Name).ToArray();
                    break;
                case FileImportSortTypes.DateCreated:
                    rdyFileInfoArray = rdyFileInfoArray.OrderBy(p => p.CreationTime).ToArray();
                    break;
                default:
                    throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
            }
            foreach (var rdyFileInfo in rdyFileInfoArray)
            {
                // GetFileNameWithoutExtension strips only ".rdy", so "a.pdf.rdy" searches for
                // "a.pdf" in the marker's directory.
                FileInfo[] markedFiles = rdyFileInfo.Directory.GetFiles(Path.GetFileNameWithoutExtension(rdyFileInfo.Name));
                switch (account.ImportSortType)
                {
                    case FileImportSortTypes.FileName:
                        markedFiles = markedFiles.OrderBy(p => p.Name).ToArray();
                        break;
                    case FileImportSortTypes.DateCreated:
                        markedFiles = markedFiles.OrderBy(p => p.CreationTime).ToArray();
                        break;
                    default:
                        throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
                }
                // A marker is used only when exactly one file matches it. This path checks for
                // locks regardless of PreventLockedFileCheck.
                if (markedFiles.Count() == 1)
                {
                    //Exclude if the file is locked
                    if (IsFileLocked(markedFiles[0].FullName))
                    {
                        progress.Report(new ProgressMessage("File is locked and will not be processed: " + markedFiles[0].FullName));
                        continue;
                    }
                    // As with folders, the dates and size come from the .rdy marker rather than
                    // the marked file.
                    ret.Add(new CEFileInfo(markedFiles[0].FullName) { DateCreated = rdyFileInfo.CreationTime, DateModified = rdyFileInfo.LastWriteTime, Size = rdyFileInfo.Length });
                }
            }
            // In folder-as-object mode the name and parent-path filters are not applied to the
            // marked files.
            if (account.StructureType == StructureTypes.FolderAsObject)
            {
                return ret;
            }
            else
            {
                return ret.Where(p => Regex.IsMatch(p.Name, @"\A" + account.FileNamePattern + @"\z", RegexOptions.IgnoreCase) && Regex.IsMatch(Path.GetDirectoryName(p.FullName), @"\A" + account.ParentPathPattern + @"\z", RegexOptions.IgnoreCase)).ToList();
            }
        }

        public override List<CEFileInfo> ListFilesByTriggerXml(BaseAccountSettings account, string parentFolder, string triggerRegex, bool isTest)
        {
            var triggerConfig = account.Trigger;
            var ret = new List<CEFileInfo>();
            var directoryInfo = new DirectoryInfo(parentFolder);
            FileInfo[] xmlFiles = directoryInfo.GetFiles("*.xml", account.ImportRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            switch (account.ImportSortType)
            {
                case FileImportSortTypes.FileName:
                    xmlFiles = xmlFiles.OrderBy(p => p.Name).ToArray();
                    break;
                case FileImportSortTypes.DateCreated:
                    xmlFiles = xmlFiles.OrderBy(p => p.CreationTime).ToArray();
                    break;
                default:
                    throw new Exception("Unhandled FileImportSortType: " + account.ImportSortType.ToString());
            }
            // triggerRegex is tested against the name without ".xml", unanchored and
            // case-sensitive, so a match anywhere in the name is enough.
            foreach (var xmlFile in xmlFiles.Where(p => Regex.IsMatch(Path.GetFileNameWithoutExtension(p.Name), triggerRegex)))
            {
                try
                {
                    //Exclude if the file is locked
                    if (IsFileLocked(xmlFile.FullName))
                    {
                        progress.Report(new ProgressMessage("File is locked and will not be processed: " + xmlFile.FullName));
                        continue;
                    }
                    ret.Add(new CEFileInfo(xmlFile.FullName) { DateCreated = xmlFile.CreationTime, DateModified = xmlFile.LastWriteTime, Size = xmlFile.Length });
                }
                catch (IOException e)
                {
                    // The low 16 bits of the HRESULT hold the error code. Codes 32 and 33 cause
                    // the file to be skipped silently, and any other IOException propagates to the
                    // caller.
                    var hr = Marshal.GetHRForException(e) & ((1 << 16) - 1);
                    if (hr != 32 && hr != 33)
                        throw;
                }
            }
            return ret;
        }

        public override List<SCFileImportBatch> ListFilesByScript(BaseAccountSettings account, string parentFolder, string scriptClass, bool isTest)
        {
            Type scriptType = null;
            // In the service process the scripting solution is compiled on demand, and .Result
            // blocks until compilation finishes. Other processes look for an already loaded
            // assembly instead.
            if (Global.ExecutingAssembly == ExecutingAssembly.CESERVICE)
            {
                scriptType = Scripting.GetCompilationAssembly(ct).Result.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptClass, StringComparison.InvariantCultureIgnoreCase));

            }
            else
            {

                // The scripting assembly is recognised by its full name containing the loaded
                // configuration id.
                Assembly scriptAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(Global.LoadedConfigId.ToString()));
                if (scriptAssembly == null)
                {
                    throw new Exception("Scripting assembly was not loaded");
                }
                // The first exported type whose name equals scriptClass, ignoring case, is used.
                scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptClass, StringComparison.InvariantCultureIgnoreCase));
            }
            if (scriptType == null)
            {
                throw new Exception("Script FileImport '" + scriptClass + "' has no corresponding class in scripting solution");
            }



            // The script gets two logging callbacks: LogMsg reports normal messages and LogInfo
            // reports DEBUG-level messages, both tagged with this handler's process id.
            Action<string> logMsgMethod = delegate (string s)
            {
                progress.Report(new ProgressMessage(s, processId));
            };
            Action<string> logInfoMethod = delegate (string s)
            {
                progress.Report(new ProgressMessage(s, processId, ProgressTypes.DEBUG));
            };
            // The class needs a public parameterless constructor, and the cast throws if it does
            // not derive from FileImportScriptBase.
            var script = (FileImportScriptBase)Activator.CreateInstance(scriptType);
            script.LogInfo = logInfoMethod;
            script.LogMsg = logMsgMethod;
            script.CancellationToken = ct;
            List<SCFileImportBatch> fileInfos = null;
            try
            {
                // The script decides the batches itself, and its result is returned unchanged.
                fileInfos = script.ImportFiles(parentFolder);
            }
            catch (Exception)
            {
                throw;
            }
            return fileInfos;

        }

        public override void Upload(string fileName, string fileContent)
        {
        }

        /// <summary>
        /// Returns true only when opening the file exclusively still fails after all retries with a
        /// sharing or lock error. A successful open returns false.
        /// </summary>
        public bool IsFileLocked(string filePath)
        {
            var i = 0;
            while (true)
            {
                try
                {
                    // Attempt to open the file exclusively; read access is enough, so a read-only
                    // file opens too.
                    using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // If we can open the file exclusively, it is not locked
                        // as long as default FileShare.None is used
                        break;
                    }
                }
                catch (IOException exception)
                {
                    // The low 16 bits of the HRESULT are the Win32 error code; only codes 32 and
                    // 33 (sharing and lock violation) count as locked, so any other IO failure
                    // reports the file as not locked. Elsewhere the code is the errno, and a file
                    // locked by another stream gives EWOULDBLOCK (11).
                    var hr = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
                    // The first three failures each wait 100 ms and try again, so a file has four
                    // attempts and about 300 ms to be released.
                    if (i < 3)
                    {
                        i++;
                        //Give it another try for a couple of times, we dont wan't aac to continously fail before the files are copied to disk
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    // For example, on Windows an HRESULT of 0x80070020 leaves 32 in its low bits,
                    // which gives true.
                    bool isLocked = hr == 32 || hr == 33 || (!OperatingSystem.IsWindows() && hr == 11);
                    return isLocked;
                }
                break;
            }
            return false;
        }

        public override void DownloadFile(CEFileInfo file, string targetFile)
        {
            // File.Copy without the overwrite flag throws if targetFile already exists.
            File.Copy(file.FullName, targetFile);
        }

        public override void MoveFile(string file, string targetFile)
        {
            // A missing source is ignored silently. File.Move without the overwrite flag still
            // throws if the target exists.
            if (File.Exists(file))
            {
                File.Move(file, targetFile);
            }
        }
        public override void DeleteFile(string file)
        {
            File.Delete(file);
        }
        public override void DeleteFolder(string file)
        {
            // Deletes recursively, including every file and subfolder.
            Directory.Delete(file, true);
        }

        /// <summary>
        /// Path.ChangeExtension swaps only the last suffix, so "C:\in\a.pdf.bsy" also clears
        /// "a.pdf.imp" and "a.pdf.err". An .erp marker is left in place.
        /// </summary>
        protected internal override void ClearStateFiles(string bsyFileName)
        {
            if (File.Exists(Path.ChangeExtension(bsyFileName, "bsy")))
            {
                File.Delete(Path.ChangeExtension(bsyFileName, "bsy"));
            }
            if (File.Exists(Path.ChangeExtension(bsyFileName, "imp")))
            {
                File.Delete(Path.ChangeExtension(bsyFileName, "imp"));
            }
            if (File.Exists(Path.ChangeExtension(bsyFileName, "err")))
            {
                File.Delete(Path.ChangeExtension(bsyFileName, "err"));
            }
        }


        protected internal override void GenerateBsyFile(string bsyFileName)
        {
            // File.Create creates an empty file or truncates an existing one, and the using block
            // closes the handle at once so the marker stays unlocked.
            using (FileStream fs = File.Create(bsyFileName))
            {

            }
        }

        protected internal override void GenerateErrFile(string errFileName, string errText)
        {
            // Overwrites any existing file and writes the text as UTF-16 with a byte-order mark.
            File.WriteAllText(errFileName, errText, Encoding.Unicode);
        }

    }
}
