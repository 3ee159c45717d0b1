/*
 * Closes out an import process and supplies helpers for saving mail, cleaning paths, detecting
 * locks and extracting archives. FinalizeProcess runs in a fixed order: it zips the workflow's
 * process-result folder, marks the process finalized, charges the licence, and settles the ".bsy"
 * state file as ".imp", ".err" or removed, or rewrites and renames an XML trigger. It then applies
 * completion logic that may delete the sources, logs statistics and removes the message folder.
 * FinalizeImportNoRule settles state files only. The save helpers share the EML, MSG and MHTML
 * options, with MSG falling back to EML.
 */
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using CEImport.Triggers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Xml;


namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        #region Public functions

        /// <summary>
        /// Charges the batch's anonymised pages that are not charged yet against the licence file,
        /// for a failed batch too since its pages were processed. As in UpdateLicenseFile, a
        /// volume that cannot be charged is an OutOfVolumeException.
        /// </summary>
        protected void FinalizeProcessLicense(BaseDocumentProcess docProcess, bool isError)
        {
            if (!BaseImporter.BaseSettings.LicenseSettings.IncrementVolumeCounterFile(docProcess))
            {
                // Thrown after FinalizeProcess has set IsFinalized, so calling FinalizeProcess
                // again returns at once and the state files, completion logic and stats logging of
                // this process are skipped.
                throw new CEImport.Exceptions.OutOfVolumeException();
            }
        }

        /// <summary>
        /// Finalizes one process, with isError true when the batch failed. Process flows stop after
        /// error mails and report logging; other object types also get their state files settled,
        /// their trigger updated and completion logic applied. For a failed process flow,
        /// docProcess.Exceptions must hold at least one entry, since First() throws on an empty
        /// sequence.
        /// </summary>
        public virtual void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            // Repeat calls return here, so each process is finalized at most once.
            if (docProcess.IsFinalized)
                return;

            // The result zip is built before IsFinalized is set: if GenerateProcessResult throws,
            // the flag stays false and a later call runs the whole finalization again.
            // resultZipFile is null when the workflow has no process result path.
            string resultZipFile = GenerateProcessResult(docProcess);

            // Set before the licence charge and the file handling, so a failure in any later step
            // still leaves the process marked as finalized.
            docProcess.IsFinalized = true;

            FinalizeProcessLicense(docProcess, isError);

            // PreventImpFile and PreventErrFile: when set, the state file is removed instead of
            // becoming ".imp" on success or ".err" on failure; in the XML-trigger branch the
            // trigger gets its original name back instead.
            bool deleteSourceFiles = docProcess.AccountSettings.PreventImpFile;
            bool deleteSourceFilesWhenErrors = docProcess.AccountSettings.PreventErrFile;

            // Process flows have no source files or trigger to settle; they send error mails,
            // write the end-of-process records and, on success, delete the message folder, then
            // return before any state-file or completion handling.
            if (docProcess.Info.ObjectType == ImportObjectTypes.ProcessFlow)
            {
                if (docProcess.SelectedWorkflow != null && isError)
                    SendNotificationMailsError(docProcess);

                if (isError)
                {
                    // Both error records take their text from the first recorded exception.
                    // LastUpdateTime.Value below requires the entity's last update time to be set.
                    ReportDataHandler.LogEndProcessStep(null,imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, docProcess.Exceptions.First().Exception.Message, false, false);

                    ReportDataHandler.UpdateStateChanged(null, imp.BaseSettings.DataBaseSettings, docProcess.ProcessId,
                        ActivityStates.Error, -1, 0, docProcess.EntityProcess.LastUpdateTime.Value, DateTime.Now, true,
                        docProcess.Exceptions.First().Exception.Message);

                }
                else
                {

                    // Logs a Success state together with the zip path from GenerateProcessResult,
                    // which is null when no result was generated.
                    ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, imp.BaseSettings.DataBaseSettings, "", ProcessStates.Success, false, resultZipFile);
                    // IsNoDeletion falls back to false when the settings or the folder settings
                    // are absent.
                    docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings?.FolderSettings?.IsNoDeletion ?? false);
                }
                return;
            }


            // Stored in the shared handler field, which the completion step below uses for
            // ClearStateFiles and DeleteFolder.
            handler = new FileSystemHandler(progress, ct, docProcess.ProcessId);

            string bsyFile = "";
            var processid = docProcess.EntityProcess.Id;

            // Error mails go out only when a workflow is selected; a successful run sends nothing
            // here.
            if (docProcess.SelectedWorkflow != null)
            {
                if (isError)
                    SendNotificationMailsError(docProcess);

            }

            // Non-XML triggers: each imported object has a sibling state file named after it plus
            // ".bsy". When both a current file and a current folder are set, the folder's name
            // wins because it is assigned last; for a file group, each member's own name overrides
            // both inside the loop.
            if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
            {
                if (docProcess.CurrentFile != null)
                    bsyFile = docProcess.CurrentFile.FullName + ".bsy";

                if (docProcess.CurrentFolder != null)
                    bsyFile = docProcess.CurrentFolder.FullName + ".bsy";
                // Exceptions in this block reach the empty handler below, so a failed rename or
                // delete does not stop the completion step or the stats log.
                try
                {

                    if (docProcess.CurrentFileGroup != null)
                    {

                        foreach (var file in docProcess.CurrentFileGroup)
                        {
                            // Path.ChangeExtension replaces only the last extension:
                            // "C:\in\a.pdf.bsy" becomes "C:\in\a.pdf.imp" or "C:\in\a.pdf.err".
                            bsyFile = file.FullName + ".bsy";
                            if (!isError)
                            {
                                if (deleteSourceFiles)
                                {
                                    progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                                    File.Delete(bsyFile);
                                }
                                else
                                {
                                    progress.Report(new ProgressMessage("Setting 'bsy' state to 'imp'", processid));
                                    // The overwrite flag replaces an ".imp" file that already
                                    // exists with the same name.
                                    File.Move(bsyFile, Path.ChangeExtension(bsyFile, "imp"), true);
                                }
                            }
                            else
                            {
                                if (deleteSourceFilesWhenErrors)
                                {
                                    progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                                    File.Delete(bsyFile);
                                }
                                else
                                {
                                    progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processid));

                                    // The ".err" file receives the text that ConvertText produces
                                    // for this process's {CEErrorMessage} placeholder; the ".bsy"
                                    // file is deleted only after that call returns.
                                    handler.GenerateErrFile(Path.ChangeExtension(bsyFile, "err"),
                                    BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                                    File.Delete(bsyFile);

                                }
                            }
                        }
                    }
                    else
                    {
                        if (docProcess.Info.ObjectType == ImportObjectTypes.ProcessFlow)
                        {
                            if (isError)
                            {
                                ReportDataHandler.UpdateStateChanged(null, imp.BaseSettings.DataBaseSettings, docProcess.ProcessId,
                                    ActivityStates.Error, 0, 0, DateTime.Now,
                                    DateTime.Now, true, docProcess.Exceptions.First().Exception.Message);
                            }
                            return;
                        }
                        else
                        {
                            // Single file or folder: the same four outcomes as in the group loop,
                            // chosen by isError and the matching prevent flag.
                            if (!isError)
                            {
                                if (deleteSourceFiles)
                                {
                                    progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                                    File.Delete(bsyFile);
                                }
                                else
                                {
                                    progress.Report(new ProgressMessage("Setting 'bsy' state to 'imp'", processid));
                                    File.Move(bsyFile, Path.ChangeExtension(bsyFile, "imp"), true);
                                }
                            }
                            else
                            {
                                if (deleteSourceFilesWhenErrors)
                                {
                                    progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                                    File.Delete(bsyFile);
                                }
                                else
                                {
                                    progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processid));
                                    handler.GenerateErrFile(Path.ChangeExtension(bsyFile, "err"),
                                        BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                                    File.Delete(bsyFile);
                                }
                            }
                        }

                    }
                }
                catch (Exception)
                {

                }

            }
            else
            {
                // XML triggers: the state copy of the trigger is CurrentFile plus ".bsy". On error
                // its error attribute is rewritten first; then the file is renamed to the plain
                // name, or to ".err" or ".imp".
                progress.Report(new ProgressMessage("Updating trigger file", processid, ProgressTypes.Response));
                var trigger = docProcess.AccountSettings.Trigger as TriggerFileXml;
                // triesCount counts retries after a lock; with three allowed, the loop makes at
                // most four attempts, 200 ms apart, before rethrowing.
                var triesCount = 0;
                while (true)
                {
                    try
                    {
                        if (isError)
                        {
                            // FileShare.None holds the trigger exclusively while it is read and
                            // rewritten; a sharing conflict on open lands in the lock-retry
                            // handler below.
                            using (var fs = new System.IO.FileStream(docProcess.CurrentFile.FullName + ".bsy", System.IO.FileMode.Open,
                                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                            {

                                var doc = new System.Xml.XmlDocument();
                                doc.Load(fs);
                                // With no XPathErrorAttribute configured, the XML is saved back
                                // unchanged before the rename.
                                if (!string.IsNullOrWhiteSpace(trigger.XPathErrorAttribute))
                                {
                                    var errorAttribute = doc.SelectSingleNode(trigger.XPathErrorAttribute);
                                    if (errorAttribute == null)
                                    {
                                        // Example: for "/Trigger/Result/@Error" the element path
                                        // is "/Trigger/Result" and the attribute created on it is
                                        // "Error", set to the converted error message. A missing
                                        // element raises an exception that is not a lock and is
                                        // therefore rethrown.
                                        var errorNodePath = trigger.XPathErrorAttribute.Substring(0,
                                            trigger.XPathErrorAttribute.LastIndexOf("/"));
                                        var errorNode = doc.SelectSingleNode(errorNodePath);
                                        if (errorNode == null)
                                            throw new Exception("Error node " + errorNodePath + " does not exist in the trigger file");
                                        if (isError)
                                        {
                                            ((XmlElement)errorNode).SetAttribute(
                                                trigger.XPathErrorAttribute.Substring(trigger.XPathErrorAttribute.LastIndexOf("@") + 1),
                                                BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                                        }
                                    }
                                    else
                                    {
                                        // An existing attribute node is overwritten in place with
                                        // the converted error message.
                                        errorAttribute.Value = isError ? BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess) : "";
                                    }
                                }

                                // Truncating and rewinding before Save keeps a shorter new
                                // document from leaving bytes of the old one at the end of the
                                // file.
                                fs.SetLength(0);
                                fs.Flush();
                                fs.Position = 0;

                                doc.Save(fs);
                            }

                            // With PreventErrFile the trigger gets back its original name;
                            // otherwise it ends in ".err". The success branches below follow the
                            // same pattern with PreventImpFile and ".imp".
                            if (deleteSourceFilesWhenErrors)
                            {
                                progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                                File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);
                            }
                            else
                            {
                                File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName + ".err");
                            }
                        }
                        else if (deleteSourceFiles)
                        {

                            progress.Report(new ProgressMessage("Removing 'bsy' state", processid));
                            File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);

                        }
                        else
                        {
                            File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName + ".imp");

                        }
                    }
                    catch (Exception ex)
                    {

                        // The low 16 bits of the HRESULT are compared with 32 and 33, the values
                        // this code treats as a locked file, as IsFileLocked also does. Only those
                        // are retried; any other failure, and a lock that persists after three
                        // retries, is rethrown to the caller.
                        int HR = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
                        if (HR == 32 || HR == 33) //Is locked
                        {
                            if (triesCount < 3)
                            {
                                Thread.Sleep(200);
                                triesCount++;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }

                        // Retries the whole attempt, including reloading and rewriting the XML on
                        // error.
                        continue;

                    }
                    // Reached only after an attempt completes without throwing.
                    break;
                }
            }

            // The workflow's active completion settings take precedence. Otherwise the execution
            // container's activity settings are used if they are CompletionSettings; for any other
            // type, "as" yields null and the block below is skipped.
            CompletionSettings completeSettings = docProcess.SelectedWorkflow?.ActiveCompletionSettings ??
                  docProcess.AccountSettings.SelectedExecutionContainer.ActivitySettings as CompletionSettings;


            // Default completion settings leave every source in place.
            if (completeSettings != null && !completeSettings.IsDefault)
            {
                FinalizeLogic finalizeLogic = completeSettings.FinalizeLogicMail;
                // Mail and process-flow objects follow FinalizeLogicMail; any other object type
                // follows FinalizeLogicFile.
                if (docProcess.Info.ObjectType != ImportObjectTypes.Mail &&
                    docProcess.Info.ObjectType != ImportObjectTypes.ProcessFlow)
                    finalizeLogic = completeSettings.FinalizeLogicFile;

                // Because && binds tighter than ||, CopyFile and MoveFileRename always remove the
                // sources here, while CopyWhenSuccess and MoveWhenSuccess do so only after a
                // successful process. Any other logic value keeps them.
                if (finalizeLogic == FinalizeLogic.CopyFile || finalizeLogic == FinalizeLogic.MoveFileRename || (finalizeLogic == FinalizeLogic.CopyWhenSuccess || finalizeLogic == FinalizeLogic.MoveWhenSuccess) && !isError)
                {
                    if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
                    {
                        if (docProcess.CurrentFile != null)
                        {

                            // The parent is captured before the delete so it can be removed
                            // afterwards if empty, unless it is the account's HostName folder
                            // itself.
                            var parentFolder = Directory.GetParent(docProcess.CurrentFile.FullName);

                            progress.Report(new ProgressMessage("Deleting file from folder: " + docProcess.CurrentFile.FullName, processid));
                            File.Delete(docProcess.CurrentFile.FullName);
                            // The path passed to ClearStateFiles is the last value bsyFile took in
                            // the state-file step above.
                            handler.ClearStateFiles(bsyFile);
                            docProcess.ObjectDeleted = true;

                            if (docProcess.AccountSettings.RemoveEmptyParentFolder && parentFolder.GetFileSystemInfos().Count() == 0 && !docProcess.AccountSettings.HostName.Equals(parentFolder.FullName))
                                parentFolder.Delete();
                        }
                        if (docProcess.CurrentFolder != null)
                        {
                            progress.Report(new ProgressMessage("Deleting folder: " + docProcess.CurrentFolder.FullName, processid));
                            // A folder is deleted only if it has no subdirectories; otherwise a
                            // warning is reported and ObjectDeleted stays unchanged.
                            if (Directory.EnumerateDirectories(docProcess.CurrentFolder.FullName).Count() == 0)
                            {
                                handler.DeleteFolder(docProcess.CurrentFolder.FullName);
                                handler.ClearStateFiles(bsyFile);
                                docProcess.ObjectDeleted = true;
                            }
                            else
                            {
                                var message = "Folder '" + docProcess.CurrentFolder.FullName + "' contains subfolders and will not be deleted";
                                progress.Report(new ProgressMessage(message, new Exception(message), docProcess, true));
                            }

                        }
                        if (docProcess.CurrentFileGroup != null)
                        {
                            foreach (var file in docProcess.CurrentFileGroup)
                            {
                                progress.Report(new ProgressMessage("Deleting file from group: " + file.FullName, processid));
                                File.Delete(file.FullName);
                                // Each member's state file is deleted with it: ".err" after a
                                // failure, ".imp" after success. With the matching prevent flag,
                                // no such file was created, and the delete finds nothing to
                                // remove.
                                if (isError)
                                    File.Delete(file.FullName + ".err");
                                else
                                    File.Delete(file.FullName + ".imp");

                                docProcess.ObjectDeleted = true;
                            }
                        }


                    }
                    else
                    {
                        // XML trigger: the trigger now ends in .err or .imp after the rename
                        // above, or has its original name back with PreventErrFile or
                        // PreventImpFile. It is removed with the original imported files it listed.
                        string triggerName = docProcess.CurrentFile.FullName + (isError ? (deleteSourceFilesWhenErrors ? "" : ".err") : (deleteSourceFiles ? "" : ".imp"));
                        var parentFolder = Directory.GetParent(triggerName);

                        progress.Report(new ProgressMessage("Deleting imported files", processid));
                        File.Delete(triggerName);

                        // Only originals whose names carry an extension are deleted.
                        foreach (var doc in docProcess.OriginalImportedFiles)
                        {
                            if (!string.IsNullOrEmpty(Path.GetExtension(doc.OriginalFileName)))
                                File.Delete(doc.OriginalFileName);
                        }
                        docProcess.ObjectDeleted = true;

                        // Applies the same empty-parent rule as for a single file, this time to
                        // the trigger's folder.
                        if (docProcess.AccountSettings.RemoveEmptyParentFolder && parentFolder.GetFileSystemInfos().Count() == 0 && !docProcess.AccountSettings.HostName.Equals(parentFolder.FullName))
                            parentFolder.Delete();
                    }
                }
            }

            // Written for every outcome that reaches this point, as FAILED or Success, together
            // with the result zip path.
            ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, imp.BaseSettings.DataBaseSettings, "", isError ? ProcessStates.FAILED : ProcessStates.Success, false, resultZipFile);

            if (!(docProcess.Info.ObjectType == ImportObjectTypes.ProcessFlow && isError))
                docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings?.FolderSettings?.IsNoDeletion ?? false);

        }

        /// <summary>
        /// Generate the ProcessResult ZIP file while keeping the folder structure and file names.
        /// </summary>
        protected string GenerateProcessResult(BaseDocumentProcess docProcess)
        {
            try
            {
                // With no workflow or an empty path, the method returns null and nothing is
                // zipped.
                string processResultPath = docProcess.SelectedWorkflow?.ProcessResultPath;

                if (!string.IsNullOrWhiteSpace(processResultPath))
                {
                    // The run's output is expected in a subfolder named by the process id under
                    // the result path.
                    var directory = Path.Combine(processResultPath, docProcess.ProcessId.ToString());

                    if (System.IO.Directory.Exists(directory))
                    {
                        // FileMode.Create below replaces any existing zip of the same name.
                        string zipPath = Path.Combine(processResultPath, "Result_" + docProcess.ProcessId.ToString("{00000000}") + ".zip");

                        progress.Report(new ProgressMessage("Generating process result zip: " + zipPath, docProcess.ProcessId));

                        using (var fs = new FileStream(zipPath, FileMode.Create))
                        using (var zipArchive = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8))
                        {
                            foreach (var filePath in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                            {
                                var fileInfo = new FileInfo(filePath);

                                // Files larger than 4294967296 bytes are only warned about and are
                                // still added to the archive.
                                if (fileInfo.Length > 4294967296)
                                {
                                    progress.Report(new ProgressMessage("Warning: File '" + filePath + "' exceeds 4 GB and may cause compatibility issues.", docProcess.ProcessId, ProgressTypes.Response));
                                }

                                // Entry names are relative to the process folder: a file at
                                // "<folder>\a\b.pdf" becomes the entry "a\b.pdf".
                                var entryPath = Path.GetRelativePath(directory, filePath);
                                using (var inFile = zipArchive.CreateEntry(entryPath, CompressionLevel.Optimal).Open())
                                using (var file = System.IO.File.OpenRead(filePath))
                                {
                                    file.CopyTo(inFile);
                                }
                            }
                        }

                        // The temporary folder is removed only after the archive has been closed;
                        // a failure here is reported, but the zip path is still returned.
                        try
                        {
                            progress.Report(new ProgressMessage("Removing temporary process result folder: " + directory, docProcess.ProcessId));
                            System.IO.Directory.Delete(directory, true);
                        }
                        catch (Exception ex)
                        {
                            progress.Report(new ProgressMessage("Error removing process result folder: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
                        }

                        return zipPath;
                    }

                    // Reached when a path is configured but the process folder does not exist; the
                    // handler below reports it and rethrows it with the "Error generating process
                    // result" prefix.
                    throw new Exception("ProcessResultPath '" + directory + "' was specified but cannot be found");
                }
                return null;
            }
            catch (Exception ex)
            {
                // Every failure, including the absent-folder case, is reported and rethrown as a
                // new Exception carrying only the message text, which FinalizeProcess lets
                // propagate before IsFinalized is set.
                progress.Report(new ProgressMessage("Error generating process result: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
                throw new Exception("Error generating process result: " + ex.Message);
            }
        }

        /// <summary>
        /// Settles state files without completion rules or prevent flags. On success, ".bsy" is
        /// renamed to ".imp" when it exists; on failure, an ".err" file is produced. It uses its
        /// own local handler and leaves the shared field untouched. Every exception is swallowed,
        /// so callers get no signal that a rename failed.
        /// </summary>
        public void FinalizeImportNoRule(BaseDocumentProcess docProcess, bool isError)
        {
            FileSystemHandler handler = new FileSystemHandler(progress, ct, docProcess.ProcessId);

            var processid = docProcess.EntityProcess.Id;
            string bsyFile = "";
            // Same precedence as in FinalizeProcess: folder over file, and each group member over
            // both.
            if (docProcess.CurrentFile != null)
                bsyFile = docProcess.CurrentFile.FullName + ".bsy";

            if (docProcess.CurrentFolder != null)
                bsyFile = docProcess.CurrentFolder.FullName + ".bsy";
            try
            {
                if (docProcess.CurrentFileGroup != null)
                {

                    foreach (var file in docProcess.CurrentFileGroup)
                    {
                        bsyFile = file.FullName + ".bsy";
                        if (!isError)
                        {
                            progress.Report(new ProgressMessage("Setting 'bsy' state to 'imp'", processid));
                            // The existence check turns a missing state file into a no-op instead
                            // of an exception; the error paths below have no such check.
                            if (File.Exists(bsyFile))
                                File.Move(bsyFile, Path.ChangeExtension(bsyFile, "imp"), true);
                        }
                        else
                        {
                            progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processid));
                            handler.GenerateErrFile(Path.ChangeExtension(bsyFile, "err"),
                                BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                            File.Delete(bsyFile);
                        }
                    }
                }
                else
                {
                    if (!isError)
                    {
                        progress.Report(new ProgressMessage("Setting 'bsy' state to 'imp'", processid));
                        if (File.Exists(bsyFile))
                            File.Move(bsyFile, Path.ChangeExtension(bsyFile, "imp"), true);
                    }
                    else
                    {
                        if (docProcess.AccountSettings.TriggerType == TriggerTypes.TriggerXml)
                        {
                            progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processid));
                            // ChangeExtension with ".err" turns "a.xml.bsy" into "a.xml.err"; the
                            // trigger is renamed first and then rewritten under its new name.
                            System.IO.File.Move(bsyFile, Path.ChangeExtension(bsyFile, ".err"));

                            try
                            {
                                // Here the error attribute is set to the literal "0" rather than
                                // to an error message. A missing element is only reported, with
                                // process id 0, and the document is saved anyway.
                                var xpathErr = ((TriggerFileXml)docProcess.AccountSettings.Trigger).XPathErrorAttribute;
                                using (var fs = new System.IO.FileStream(Path.ChangeExtension(bsyFile, ".err"), System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                                {
                                    var doc = new System.Xml.XmlDocument();
                                    doc.Load(fs);
                                    var errorAttribute = doc.SelectSingleNode(xpathErr);
                                    if (errorAttribute == null)
                                    {
                                        try
                                        {
                                            var errorNodePath = xpathErr.Substring(0, xpathErr.LastIndexOf("/"));
                                            var errorNode = doc.SelectSingleNode(errorNodePath);
                                            if (errorNode == null)
                                                throw new Exception("Error node '" + errorNodePath + "' does not exist in the trigger file");
                                            ((XmlElement)errorNode).SetAttribute(xpathErr.Substring(xpathErr.LastIndexOf("@") + 1), "0");
                                        }
                                        catch (Exception ex)
                                        {
                                            var message = "Error node '" + xpathErr + "' does not exist in the trigger file";
                                            progress.Report(new ProgressMessage(message, 0));
                                        }
                                    }
                                    else
                                        errorAttribute.Value = "0";

                                    // Truncating and rewinding makes the saved XML fully replace
                                    // the old content.
                                    fs.SetLength(0);
                                    fs.Flush();
                                    fs.Position = 0;

                                    doc.Save(fs);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                        else
                        {
                            progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processid));
                            handler.GenerateErrFile(Path.ChangeExtension(bsyFile, "err"),
                                BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                            File.Delete(bsyFile);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Probes the file by opening it. File.Open with only a mode asks for read-write access
        /// with no sharing, so any other open handle makes it fail. Returns true only for an
        /// IOException whose low HRESULT word is 32 or 33; other IOExceptions, such as a missing
        /// file, return false, and non-IO exceptions propagate.
        /// </summary>
        public bool IsFileLocked(string filePath)
        {
            try
            {
                using (System.IO.File.Open(filePath, FileMode.Open)) { }
            }
            catch (IOException ex)
            {
                int HR = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;

                return (HR == 32 || HR == 33); //Is locked
            }

            return false;
        }
        #endregion

        #region Private functions


        /// <summary>
        /// Drops every character in Path.GetInvalidFileNameChars, but keeps '\' and ':' when
        /// keepBackSlash is true, so a full path can pass through. On Windows, "C:\a?b" gives
        /// "C:\ab" when keeping them and "Cab" otherwise. Null or empty input returns "".
        /// </summary>
        protected string RemoveInvalidPathChars(string s, bool keepBackSlash)
        {
            string newPath = "";


            var invalidChars = Path.GetInvalidFileNameChars();
            if (!string.IsNullOrEmpty(s))
                foreach (var item in s)
                {
                    if (invalidChars.Contains(item))
                    {
                        if ((item.Equals('\\') || item.Equals(':')) && keepBackSlash)
                            newPath += item;
                    }
                    else
                        newPath += item;
                }

            return newPath;
        }



        /// <summary>
        /// Saves an embedded message in the workflow's MessageSaveFormat through SaveMessageToPath
        /// and returns the written file's path, built as path plus the extension that overload
        /// appends. Requires SelectedWorkflow to be set. A format not handled in the switch writes
        /// nothing and returns "".
        /// </summary>
        protected string SaveMessageFileEmbedded(MailMessage msg, BaseDocumentProcess docProcess, string path)
        {
            string newAttachmentFileName = "";

            var processId = docProcess.EntityProcess.Id;
            switch (docProcess.SelectedWorkflow.ContentSettings.MessageSaveFormat)
            {

                case MessageSaveFormats.EmlFormat:
                    {
                        progress.Report(new ProgressMessage("Saving embedded message as EML", processId, ProgressTypes.Response));
                        EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
                        saveOptions.PreserveSignedContent = true;
                        saveOptions.PreserveEmbeddedMessageFormat = true;
                        SaveMessageToPath(msg, saveOptions, path);
                        newAttachmentFileName = path + ".eml";
                        break;
                    }
                case MessageSaveFormats.MsgFormat:
                    {
                        progress.Report(new ProgressMessage("Saving embedded message as MSG", processId, ProgressTypes.Response));
                        try
                        {
                            // The name is set before saving; if the MSG save throws, the catch
                            // replaces it with the ".eml" name of the fallback file.
                            newAttachmentFileName = path + ".msg";
                            MsgSaveOptions saveOptions = new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
                            saveOptions.PreserveOriginalDates = true;
                            saveOptions.PreserveSignature = true;
                            SaveMessageToPath(msg, saveOptions, path);

                        }
                        catch (Exception ex)
                        {
                            // The EML fallback keeps signed content and the embedded message
                            // format, as in the plain EML case.
                            progress.Report(new ProgressMessage("Error saving embedded message as MSG... Attempting save as EML", ex, false, processId));
                            EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat);

                            saveOptions.PreserveSignedContent = true;
                            saveOptions.PreserveEmbeddedMessageFormat = true;
                            SaveMessageToPath(msg, saveOptions, path);
                            newAttachmentFileName = path + ".eml";
                        }
                        break;
                    }
                case MessageSaveFormats.MhtmlFormat:
                    {
                        progress.Report(new ProgressMessage("Saving embedded message as MHTML", processId, ProgressTypes.Response));

                        MhtSaveOptions saveOptions = new MhtSaveOptions
                        {
                            MailMessageSaveType = MailMessageSaveType.MHtmlFormat,
                            PreserveOriginalBoundaries = true,
                            PreserveOriginalDate = true,
                        };
                        SaveMessageToPath(msg, saveOptions, path);
                        newAttachmentFileName = path + ".mhtml";
                        break;
                    }
            }
            return newAttachmentFileName;
        }


        /// <summary>
        /// Picks the extension from the runtime type of the options: EmlSaveOptions writes fileName
        /// + ".eml", MsgSaveOptions ".msg", and HtmlSaveOptions ".mhtml". Options that match none
        /// of the three write no file.
        /// </summary>
        protected internal void SaveMessageToPath(MailMessage msg, SaveOptions saveType, string fileName)
        {
            if (saveType is EmlSaveOptions)
                msg.Save(fileName + ".eml", saveType);

            if (saveType is MsgSaveOptions)
                msg.Save(fileName + ".msg", saveType);

            if (saveType is HtmlSaveOptions)
                msg.Save(fileName + ".mhtml", saveType);
        }

        /// <summary>
        /// Handles the same three formats as SaveMessageFileEmbedded, but builds the options
        /// itself, returns the path actually written and throws NotImplementedException for an
        /// unknown format.
        /// </summary>
        protected internal string SaveMessageToPath(MailMessage msg, MessageSaveFormats saveType, string fileName, int processId)
        {
            switch (saveType)
            {

                case MessageSaveFormats.EmlFormat:
                    {
                        EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
                        saveOptions.PreserveSignedContent = true;
                        saveOptions.PreserveEmbeddedMessageFormat = true;
                        msg.Save(fileName + ".eml", saveOptions);
                        return fileName + ".eml";

                    }
                case MessageSaveFormats.MsgFormat:
                    {
                        try
                        {
                            MsgSaveOptions saveOptions = new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
                            saveOptions.PreserveOriginalDates = true;
                            saveOptions.PreserveSignature = true;
                            msg.Save(fileName + ".msg", saveOptions);
                            return fileName + ".msg";

                        }
                        catch (Exception ex)
                        {
                            // The fallback returns the ".eml" path, so callers must use the
                            // returned name rather than assume ".msg".
                            progress.Report(new ProgressMessage("--> Error saving message as MSG... Attempting save as EML : " + ex.Message, processId));
                            EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat);

                            saveOptions.PreserveSignedContent = true;
                            saveOptions.PreserveEmbeddedMessageFormat = true;
                            msg.Save(fileName + ".eml", saveOptions);
                            return fileName + ".eml";
                        }
                    }
                case MessageSaveFormats.MhtmlFormat:
                    {
                        MhtSaveOptions saveOptions = new MhtSaveOptions
                        {
                            MailMessageSaveType = MailMessageSaveType.MHtmlFormat,
                            PreserveOriginalBoundaries = true,
                            PreserveOriginalDate = true,
                        };

                        msg.Save(fileName + ".mhtml", saveOptions);
                        return fileName + ".mhtml";
                    }
                default:
                    throw new NotImplementedException("Unknown message save format " + saveType.ToString());
            }
        }

        /// <summary>
        /// Extracts a stored archive when the workflow's ZipFileHandling is Unzip or
        /// UnzipRecursive, then hands each export document to ProcessDoc with the same process and
        /// fc. A file whose extension matches no ZipFileFormats value, or any other handling mode,
        /// returns without doing anything.
        /// </summary>
        private void CheckExtractZipFile(WorkflowDocument doc, BaseDocumentProcess docProcess, CEActFileConverter.FileConverter fc)
        {
            var processId = docProcess.EntityProcess.Id;
            Workflow workflow = docProcess.SelectedWorkflow;
            string originalFileName = "";

            // originalFileName is used only in the progress message: "report.zip" shows as
            // "[*]report[*].zip" when attachment info is stored, otherwise as "1.zip".
            switch (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
            {
                case true:
                    originalFileName = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
                    break;
                default:
                    originalFileName = "1" + Path.GetExtension(doc.OriginalFileName);
                    break;
            }

            // The extension comes from the stored name without its dot, for example "zip". An
            // original name ending in ".7z.001" would give "001", so it is forced to "7z".
            var ext = Path.GetExtension(doc.StoredFullName).Replace(".", "");

            if (doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase))
                ext = "7z";

            if (EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.Equals(ext, StringComparison.OrdinalIgnoreCase)))
            {
                switch (workflow.ContentSettings.ZipFileHandling)
                {

                    case ZipFileHandling.PassThrough:
                        {
                            return;
                        }
                    case ZipFileHandling.PassThroughEach:
                        {
                            return;
                        }
                    case ZipFileHandling.Unzip:
                        {
                            break;
                        }
                    case ZipFileHandling.UnzipEach:
                        {
                            return;
                        }
                    case ZipFileHandling.UnzipRecursive:
                        {
                            break;
                        }
                    default:
                        return;
                }

                progress.Report(new ProgressMessage("Extracting zip file: " + originalFileName, processId));

                // For a stored "C:\tmp\a.zip", the contents go to "C:\tmp\a\ZT"; CreateDirectory
                // does nothing if the folder already exists.
                string extractFolder = Path.Combine(Path.GetDirectoryName(doc.StoredFullName), Path.GetFileNameWithoutExtension(doc.StoredFullName));
                if (!Directory.Exists(extractFolder))
                    Directory.CreateDirectory(extractFolder);

                string zipTargetFolder = Path.Combine(extractFolder, "ZT");
                Directory.CreateDirectory(zipTargetFolder);

                // A result above zero leads to processing doc.ExportDocuments; zero or less is
                // reported as an empty archive.
                if (new ZipExtractor(progress, processId).ExtractZip(doc.StoredFullName, zipTargetFolder, workflow.ContentSettings, doc) > 0)
                {
                    foreach (WorkflowDocument exportDoc in doc.ExportDocuments)
                        ProcessDoc(exportDoc, docProcess, fc);
                }
                else
                {
                    progress.Report(new ProgressMessage("ZIP file is empty", docProcess.ProcessId, ProgressTypes.Error));
                }
            }
        }

        #endregion

    }

}
