/*
 * Claims and processes documents for rule matching. ProcessTriggerXml claims an XML trigger file
 * by logging it and renaming it to ".bsy", then resets its process id attribute to "0". It parses
 * the trigger into workflow documents and downloads their media, plus other files in the trigger
 * folder if configured, into a working folder. It then either runs rule matching at once or stores
 * a pending request. ProcessRuleMatching gets the matched rules and the chosen activity container,
 * sets process tags and the workflow id, and hands the process to ProcessMessage. Failures roll
 * the process back or finalize it, depending on the handleErrors flag.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Exceptions;
using CEImport.Settings;
using CEImport.Triggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Returns true only after ProcessMessage has run. It returns false when the chosen
        /// workflow is listed as unprocessable, or when an exception was handled here. With
        /// handleErrors false, any exception goes back to the caller instead. ProcessTriggerXml
        /// calls it that way, so its own catch blocks deal with the failure.
        /// </summary>
        public virtual bool ProcessRuleMatching(BaseDocumentProcess docProcess, bool handleErrors, Action moveMessageAction = null)
        {
            BaseAccountSettings accountSettings = docProcess.AccountSettings;
            try
            {
                // The start time is taken before matching, so the measured span includes
                // GetDocProcessExecutionBlock. That call returns the rule steps and the selected
                // container as a tuple. IsNoDeletion counts as false when BaseSettings is null.
                docProcess.StartRuleMatchTime = DateTime.Now;
                (List<StatsRuleStep> statsRules, ActivityContainer selectedActivityContainer) = docProcess.GetDocProcessExecutionBlock(docProcess.Info, accountSettings, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);


                // The match results are stored on Info, and this same Info object is the one later
                // passed to ProcessMessage.
                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = statsRules;
                docProcess.Info.MatchedContainer = selectedActivityContainer;
                // The id compared here is the container's own Id, not its ActivitySettingsId. A
                // match rolls the process back with false and returns false, so the document is
                // picked up again on a later poll.
                if (selectedActivityContainer != null && BaseImporter.UnprocessableWorkflowIds.Contains(selectedActivityContainer.Id))
                {
                    this.RollBackProcess(docProcess, false);
                    progress.Report(new ProgressMessage("Workflow requires a component currently not reachable and will be ignored and reprocessed next polling", 0, ProgressTypes.info));
                    return false;
                }

                // Tags, description and WorkflowId are set only when the container's settings
                // implement IWorkflow. Otherwise WorkflowId keeps whatever value it already had.
                if (selectedActivityContainer.ActivitySettings is CECommon.Interfaces.IWorkflow selectedWorkflow)
                {
                    // Each tag that is null, empty or whitespace becomes an empty string; any
                    // other text goes through ConvertText with this process. For example, a
                    // ProcessTag1 of "   " yields "".
                    docProcess.ProcessTag1 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag1) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag1, docProcess) : string.Empty;
                    docProcess.ProcessTag2 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag2) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag2, docProcess) : string.Empty;
                    docProcess.ProcessTag3 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag3) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag3, docProcess) : string.Empty;
                    docProcess.ProcessTag4 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag4) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag4, docProcess) : string.Empty;
                    docProcess.ProcessTag5 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag5) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag5, docProcess) : string.Empty;
                    // A workflow description takes precedence; without one, the description is
                    // built from the imported object's type.
                    if (!string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTagDescription))
                    {
                        docProcess.ProcessTagDescription = BaseFieldPop.ConvertText(selectedWorkflow.ProcessTagDescription, docProcess);
                    }
                    else
                    {
                        switch (docProcess.Info.ObjectType)
                        {
                            case ImportObjectTypes.Email:
                                {
                                    // For example, sender "sender" and subject "Invoice" give
                                    // "[FROM] sender - [SUBJECT] Invoice".
                                    docProcess.ProcessTagDescription = "[FROM] " + docProcess.Info.From + " - [SUBJECT] " + docProcess.Info.Subject;
                                    break;
                                }
                            case ImportObjectTypes.File:
                                {
                                    docProcess.ProcessTagDescription = docProcess.Info.FileName;
                                    break;
                                }
                            case ImportObjectTypes.Folder:
                                {
                                    docProcess.ProcessTagDescription = docProcess.Info.FolderName;
                                    break;
                                }
                            case ImportObjectTypes.Message:
                                {
                                    docProcess.ProcessTagDescription = docProcess.Info.MessageFileNameFull;
                                    break;
                                }
                            case ImportObjectTypes.Xml:
                                {
                                    docProcess.ProcessTagDescription = docProcess.Info.FileName;
                                    break;
                                }
                        }
                    }
                    // The workflow id comes from ActivitySettingsId, which the log line below then
                    // reports.
                    docProcess.WorkflowId = selectedActivityContainer.ActivitySettingsId;
                }

                progress.Report(new ProgressMessage($"Rule matching workflow result: {docProcess.WorkflowId} - {docProcess.ISelectedWorkflow?.Name ?? ""}", docProcess.ProcessId, ProgressTypes.debug));

                // SetDocProcessRules receives the same rule steps and container that were just
                // stored on Info.
                docProcess.SetDocProcessRules(accountSettings, statsRules, selectedActivityContainer);

                docProcess.EndRuleMatchTime = DateTime.Now;

                // The move action runs only after a workflow has been chosen and the tags are set.
                // Any exception from it lands in the same catch blocks as a matching failure.
                if (moveMessageAction != null)
                {
                    progress.Report(new ProgressMessage("Before moveMessageActionInvoke", docProcess.ProcessId, ProgressTypes.debug));
                    moveMessageAction?.Invoke();
                    progress.Report(new ProgressMessage("After moveMessageActionInvoke", docProcess.ProcessId, ProgressTypes.debug));
                }

                ProcessMessage(docProcess, docProcess.Info);
                return true;
            }
            catch (OperationCanceledException)
            {
                // When handleErrors is true, a cancellation rolls back with true and falls through
                // to the final return false.
                if (!handleErrors)
                    throw;
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            // Only an aggregate whose inner exception is a cancellation counts as cancellation. Any
            // other aggregate goes to the general handler below.
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                if (!handleErrors)
                    throw;
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (Exception ex)
            {

                // With handleErrors false, nothing is recorded or finalized here; the caller owns
                // the failure.
                if (!handleErrors)
                    throw;

                // An out-of-volume condition is always propagated, even when errors are handled,
                // so the caller can stop importing.
                if (ex is OutOfVolumeException)
                    throw;

                // Memory failures are recognised only by this text in the message and are counted
                // globally.
                if (ex.Message.Contains("Insufficient memory"))
                    BaseImporter.OutOfMemoryExceptionCounter++;

                // An exception already recorded on the process is kept. Only when none exists is
                // this one added, wrapped with a freshly constructed ActivityContainer.
                if (docProcess.Exceptions?.Any() != true)
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));

                // Without a selected workflow, the process is finalized as an import with no rule;
                // otherwise it is finalized through the normal process path, in both cases marked
                // as failed with true.
                if (docProcess.SelectedWorkflow == null)
                    FinalizeImportNoRule(docProcess, true);
                else
                    FinalizeProcess(docProcess, true);

                // The report names the failing object by structure type: the current folder for
                // FolderAsObject, and for FolderSeparate an entry that depends on the trigger
                // type.
                if (docProcess.AccountSettings.StructureType == StructureTypes.FolderAsObject)
                {
                    this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with folder '{1}'. Message: {2}", accountSettings.Name, docProcess.CurrentFolder.FullName, ex.Message), ex, null, false));
                }
                if (docProcess.AccountSettings.StructureType == StructureTypes.FolderSeparate)
                {
                    switch (docProcess.AccountSettings.TriggerType)
                    {
                        case TriggerTypes.MinTimeModified:
                        case TriggerTypes.TriggerSimple:
                            this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with file '{1}'. Message: {2}", accountSettings.Name, docProcess.CurrentFile.FullName, ex.Message), ex, null, false));
                            break;
                        case TriggerTypes.TriggerXml:
                            this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with xml trigger '{1}'. Message: {2}", accountSettings.Name, docProcess.CurrentFile.FullName, ex.Message), ex, null, false));
                            break;
                        case TriggerTypes.Script:
                            this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with script import. Message: {1}", accountSettings.Name, ex.Message), ex, null, false));
                            break;
                        default:
                            // This throw happens inside the catch block, so it leaves the method
                            // and skips the global error mail below.
                            throw new Exception("Unhandled trigger type: " + docProcess.AccountSettings.TriggerType.ToString());
                    }
                }

                // Sent after finalizing and reporting, so it sees the process in its finalized
                // state.
                BaseImporter.SendGlobalErrorMailOther(ex, docProcess, accountSettings);
            }
            // Reached after any handled exception.
            return false;
        }

        /// <summary>
        /// Chooses the finalizer the same way as the error handling above and always returns false,
        /// so a caller can return its result directly.
        /// </summary>
        protected bool FinalizeRuleMatchingErrorOrProcess(BaseDocumentProcess docProcess, BaseAccountSettings account, Exception ruleMatchingException = null)
        {

            if (docProcess.SelectedWorkflow == null)
                FinalizeImportNoRule(docProcess, true);
            else
                FinalizeProcess(docProcess, true);

            return false;
        }

        /// <summary>
        /// Returns true once the trigger is parsed and rule matching has succeeded or been stored
        /// as pending, and also at the end of a test run. It returns false on cancellation, on a
        /// trigger already claimed or gone, on a trigger without a usable process id node, and on
        /// any handled error.
        /// </summary>
        public bool ProcessTriggerXml(CEFileInfo triggerFile, BaseAccountSettings account, int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder, int fileCount)
        {
            // The "as" cast yields null if the account's trigger is of another type.
            TriggerFileXml xmlTrigger = (account.Trigger as TriggerFileXml);

            // Built up front so the catch blocks have a process to roll back or finalize even when
            // a failure occurs before it is replaced further down.
            var docProcess = new BaseDocumentProcess()
            {
                IndexInMessageCollection = indexInCollection,
                AccountSettings = account,
                CurrentFile = triggerFile
            };

            // Tracks the trigger's current path, which changes to the ".bsy" name once the file is
            // claimed.
            string activeTriggerFile = triggerFile.FullName;

            try
            {

                // Cancellation is checked once, before the file is touched; a stopped application
                // leaves the trigger in place.
                if (ct.IsCancellationRequested)
                {
                    progress.Report(new ProgressMessage("Application was stopped! No further processing will be started. Files in progress will be finished...", 0, ProgressTypes.warning));

                    return false;
                }
                else
                {
                    progress.Report(new ProgressMessage("Parsing xml trigger file: " + triggerFile.FullName, 0));

                    // SizeString divides bytes by 1000 and keeps two decimals, so 2048 bytes give
                    // "2.05kb". ParentFolder is only the name of the containing directory, e.g.
                    // "orders" for a trigger at C:\in\orders\t.xml. DateReceived reuses the
                    // creation date.
                    var info = new ImportInfo(ImportObjectTypes.Xml)
                    {
                        FileName = triggerFile.Name,
                        FileNameFull = triggerFile.FullName,
                        DateCreated = triggerFile.DateCreated,
                        DateModified = triggerFile.DateModified,
                        DateReceived = triggerFile.DateCreated,
                        Size = triggerFile.Size,
                        SizeString = (triggerFile.Size / 1000d).ToString("f2") + "kb",
                        ParentFolder = new DirectoryInfo(Path.GetDirectoryName(triggerFile.FullName)).Name
                    };

                    // Only a real run claims the file; a test run reads the trigger where it lies
                    // and never renames or rewrites it.
                    if (!IsTest)
                    {
                        (bool isNewDocument, int documentId) result = ReportDataHandler.LogInitialObject(imp.BaseSettings.DataBaseSettings, info);
                        // A document that is not new already has a record in progress, so this
                        // trigger is skipped without touching the file.
                        if (!result.isNewDocument)
                        {
                            progress.Report(new ProgressMessage($"Trigger file is already in progress with ID {result.documentId} and will be ignored.", 0, ProgressTypes.info));
                            return false;
                        }

                        try
                        {
                            // avoid that single files are processed by multiple services
                            if (!File.Exists(triggerFile.FullName))
                            {
                                progress.Report(new ProgressMessage("Trigger file was already processed by another service: " + triggerFile.FullName, 0));
                                return false;
                            }

                            // The rename claims the file. A second service racing for it then
                            // finds the source gone, and the FileNotFoundException is caught below
                            // and returns false.
                            File.Move(triggerFile.FullName, triggerFile.FullName + ".bsy");
                            activeTriggerFile = triggerFile.FullName + ".bsy";

                            // FileShare.None keeps any other opener out while the id is rewritten;
                            // such a conflict surfaces as the sharing violation handled below.
                            using (FileStream fs = new FileStream(activeTriggerFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.Load(fs);

                                // If the process id attribute exists, its value is simply set to
                                // "0"; otherwise it is created.
                                XmlNode node = doc.SelectSingleNode(xmlTrigger.XPathProcessIdAttribute);
                                if (node == null)
                                {
                                    try
                                    {
                                        // The XPath is split at its last "/" for the element and
                                        // after its last "@" for the attribute name. For example,
                                        // "/Trigger/Header/@ProcessId" adds ProcessId="0" to
                                        // /Trigger/Header. A path without "/", or one whose node
                                        // is not an element, throws and ends in the catch below.
                                        var processIdNodePath = xmlTrigger.XPathProcessIdAttribute.Substring(0, xmlTrigger.XPathProcessIdAttribute.LastIndexOf("/"));
                                        var baseNode = doc.SelectSingleNode(processIdNodePath);

                                        if (baseNode == null)
                                        {
                                            // Caught by the enclosing catch, which moves the
                                            // trigger aside as ".err".
                                            throw new Exception($"ProcessId node '{processIdNodePath}' does not exist in the trigger file");
                                        }

                                        ((XmlElement)baseNode).SetAttribute(xmlTrigger.XPathProcessIdAttribute.Substring(xmlTrigger.XPathProcessIdAttribute.LastIndexOf("@") + 1), "0");
                                    }
                                    catch (Exception)
                                    {

                                        var msg = $"ProcessId node '{xmlTrigger.XPathProcessIdAttribute}' does not exist in the trigger file";
                                        progress.Report(new ProgressMessage(msg, 0));
                                        // A trigger with no usable process id node is moved aside
                                        // as ".err", so it is not picked up again on the next
                                        // poll. The own exclusive stream is closed first, or the
                                        // rename would fail on it.
                                        fs.Close();
                                        // The ".err" name is built from the original name, so
                                        // "t.xml.bsy" becomes "t.xml.err".
                                        File.Move(activeTriggerFile, triggerFile.FullName + ".err");
                                        return false;
                                    }
                                }
                                else
                                {
                                    node.Value = "0";
                                }

                                // The stream is truncated and rewound before saving, so a shorter
                                // document leaves no stale bytes from the old content at the end.
                                fs.SetLength(0);
                                fs.Flush();
                                fs.Position = 0;
                                doc.Save(fs);
                            }
                        }
                        catch (FileNotFoundException)
                        {
                            // The file disappeared between the existence check and the move or
                            // open, so another service has it.
                            return false;
                        }
                        catch (IOException ex)
                        {
                            // The low 16 bits of the HRESULT hold the Windows error code that is
                            // compared below.
                            var errorCode = Marshal.GetHRForException(ex) & 65535;

                            // check if file is already in progress in another ce-service:
                            // ERROR_SHARING_VIOLATION (0x20): The process cannot access the file because it is being used by another process.-or- The process cannot access the file because another process has locked a portion of the file.
                            // ERROR_LOCK_VIOLATION (0x21): The process cannot access the file because another process has locked a portion of the file.
                            if (errorCode == 32 || errorCode == 33)
                            {
                                progress.Report(new ProgressMessage("Trigger file is being processed by another service (2): " + triggerFile.FullName, 0));
                                return false;
                            }

                            // Any other I/O error reaches the outer catch and is finalized as a
                            // failure.
                            throw;
                        }
                    }

                    // Volume is checked before any download; a real run checks again after the
                    // downloads.
                    if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                        throw new OutOfVolumeException();
                    // This one timestamp later serves as both the process start and the download
                    // start.
                    DateTime started = DateTime.Now;

                    // add to list of added files to avoid duplicate processing if the trigger file defines a command line
                    List<string> addedFiles = new List<string>();

                    // Trigger: test -> parse to last step
                    if (IsTest)
                    {
                        // The test process is a new object without AccountSettings; its field list
                        // is the same list object as info.ImportFields, so fields added by the
                        // parser show up on info.
                        docProcess = new BaseDocumentProcess() { IndexInMessageCollection = indexInCollection };
                        docProcess.ImportBatchFields = new List<ImportField>();
                        info.ImportFields = docProcess.ImportBatchFields;
                        info.FileName = triggerFile.Name;
                        info.FileNameFull = triggerFile.FullName;

                        // Without includeRuleMatching, a test run only reports the ImportInfo with
                        // its file names.
                        if (includeRuleMatching)
                        {
                            // The test working folder is named from the current second and the
                            // index, so repeated test runs get separate folders.
                            docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());

                            // parse attachments...
                            int fileIndex = 0;

                            // Each workflow document's media are downloaded and its Medium list is
                            // replaced with the local copies. The source names are recorded so the
                            // folder scan below skips them.
                            foreach (var wfDoc in ParseTriggerXml(triggerFile.FullName, xmlTrigger, docProcess.ImportBatchFields))
                            {
                                List<Medium> newMedia = new List<Medium>();
                                foreach (var m in wfDoc.Media)
                                {
                                    // fileIndex runs across all documents, so local names stay
                                    // unique: "scan.PDF" then "notes" become "1.PDF" and "2.none".
                                    fileIndex++;
                                    string fileextension = Path.GetExtension(removeInvalidPathChars(m.FileName));
                                    if (string.IsNullOrEmpty(fileextension))
                                    {
                                        fileextension = ".none";
                                    }
                                    string file = Path.Combine(docProcess.AttachmentWorkingFolder, fileIndex.ToString() + fileextension);
                                    handler.DownloadFile(new CEFileInfo(m.FileName), file);
                                    newMedia.Add(new Medium(file));
                                    addedFiles.Add(m.FileName);
                                }
                                wfDoc.Media = newMedia;
                                info.Children.Add(wfDoc);
                            }

                            // at this point, all attachments are downloaded
                            if (xmlTrigger.IncludeAllInFolder)
                            {
                                // Every other entry in the trigger's folder, including
                                // subdirectories returned by GetFileSystemInfos, becomes its own
                                // WorkflowDocument. The trigger itself and media already taken are
                                // excluded; in a test the trigger still has its original name.
                                var files = new DirectoryInfo(Path.GetDirectoryName(triggerFile.FullName)).GetFileSystemInfos().Where(p => !p.FullName.Equals(triggerFile.FullName) && !addedFiles.Contains(p.FullName));

                                foreach (var file in files)
                                {
                                    fileIndex++;
                                    string fileextension = Path.GetExtension(removeInvalidPathChars(file.Name));
                                    if (string.IsNullOrEmpty(fileextension))
                                    {
                                        fileextension = ".none";
                                    }
                                    string localFileName = Path.Combine(docProcess.AttachmentWorkingFolder, fileIndex.ToString() + fileextension);

                                    handler.DownloadFile(new CEFileInfo(file.FullName), localFileName);

                                    info.Children.Add(new WorkflowDocument(file.FullName, localFileName));
                                }
                            }

                            docProcess.CurrentFile = triggerFile;
                            // The reported count includes both media and extra folder files.
                            progress.Report(new ProgressMessage("Files contained in trigger: " + fileIndex.ToString(), 0));

                            (List<StatsRuleStep> statsRules, ActivityContainer selectedActivityContainer) = docProcess.GetDocProcessExecutionBlock(info, account, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);

                            info.MatchedRules = statsRules;
                            info.MatchedContainer = selectedActivityContainer;

                            progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));

                            // The account temp folder is deleted recursively once matching is
                            // done, removing the downloaded test files.
                            Directory.Delete(docProcess.AccountTempFolder, true);
                        }

                        docProcess.CurrentFile = triggerFile;
                        // The whole ImportInfo, with children and match results, is handed to the
                        // progress listener as an object.
                        progress.Report(new ProgressMessage() { Object = info });
                    }
                    else
                    {
                        // A real run also replaces the process, this time keeping AccountSettings
                        // for later finalization.
                        docProcess = new BaseDocumentProcess() { IndexInMessageCollection = indexInCollection, AccountSettings = account };
                        docProcess.ImportBatchFields = new List<ImportField>();
                        info.ImportFields = docProcess.ImportBatchFields;
                        docProcess.CurrentFile = triggerFile;

                        int fileIndex = 0;
                        // Parsing reads the trigger at its original name.
                        List<WorkflowDocument> wfDocuments = ParseTriggerXml(triggerFile.FullName, (account.Trigger as TriggerFileXml), docProcess.ImportBatchFields);

                        // The working folder is placed under the temp folder, using the account
                        // name with spaces removed and the index.
                        docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), indexInCollection.ToString());

                        foreach (var wfDoc in wfDocuments)
                        {
                            List<Medium> newMedia = new List<Medium>();
                            foreach (var m in wfDoc.Media)
                            {
                                fileIndex++;
                                string fileextension = Path.GetExtension(removeInvalidPathChars(m.FileName));
                                if (string.IsNullOrEmpty(fileextension))
                                {
                                    fileextension = ".none";
                                }
                                string file = Path.Combine(docProcess.AttachmentWorkingFolder, fileIndex.ToString() + fileextension);
                                handler.DownloadFile(new CEFileInfo(m.FileName), file);
                                newMedia.Add(new Medium(file));
                                addedFiles.Add(m.FileName);
                            }
                            wfDoc.Media = newMedia;
                            info.Children.Add(wfDoc);
                        }

                        // at this point, all attachments are downloaded
                        if (xmlTrigger.IncludeAllInFolder)
                        {
                            // The folder scan here excludes the ".bsy" path, because the claimed
                            // trigger now has that name.
                            var files = new DirectoryInfo(Path.GetDirectoryName(activeTriggerFile)).GetFileSystemInfos().Where(p => !p.FullName.Equals(activeTriggerFile) && !addedFiles.Contains(p.FullName));

                            foreach (var file in files)
                            {
                                fileIndex++;
                                string fileextension = Path.GetExtension(removeInvalidPathChars(file.Name));
                                if (string.IsNullOrEmpty(fileextension))
                                {
                                    fileextension = ".none";
                                }
                                string localFileName = Path.Combine(docProcess.AttachmentWorkingFolder, fileIndex.ToString() + fileextension);

                                handler.DownloadFile(new CEFileInfo(file.FullName), localFileName);

                                info.Children.Add(new WorkflowDocument(file.FullName, localFileName));
                            }
                        }

                        // Checked again after downloads, and before any timing or rule matching.
                        if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                            throw new OutOfVolumeException();

                        docProcess.ImportBatchFields = info.ImportFields;
                        docProcess.StartProcessTime = started;
                        docProcess.StartDownloadTime = started;
                        docProcess.EndDownloadTime = DateTime.Now;
                        // ProcessRuleMatching stamps StartRuleMatchTime again when it runs.
                        docProcess.StartRuleMatchTime = DateTime.Now;

                        docProcess.CurrentFile = triggerFile;

                        // Info must be set before matching, because ProcessRuleMatching reads the
                        // object type, names and fields from it.
                        docProcess.Info = info;
                        // The file name is the default description; ProcessRuleMatching replaces
                        // it when the chosen workflow is an IWorkflow.
                        docProcess.ProcessTagDescription = docProcess.Info.FileName;

                        // Immediate matching passes handleErrors as false, so its failures are
                        // finalized by this method's catch blocks rather than twice.
                        if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                        {
                            // Do rulematching directly

                            progress.Report(new ProgressMessage("Performing rule matching..."));
                            if (ProcessRuleMatching(docProcess, false))
                                return true;
                            else
                                return false;
                        }
                        else
                        {
                            // store rulematching request
                            StoreRuleMatchPending(docProcess, this);
                        }
                    }
                    // Reached after a test run or after the pending request is stored.
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // CurrentFile is set again because docProcess may have been replaced since the
                // start, and the rollback relies on the trigger file.
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFile = triggerFile;
                RollBackProcess(docProcess, true);
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFile = triggerFile;
                RollBackProcess(docProcess, true);
            }
            catch (Exception ex)
            {
                // The message and stack trace are reported first, in both test and real runs.
                progress.Report(new ProgressMessage("===> the error: " + ex.Message + " : " + ex.StackTrace));

                // A test run only reports the account and the error; nothing is recorded or
                // finalized.
                if (IsTest)
                {
                    progress.Report(new ProgressMessage() { Object = account });
                    this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with xml trigger '{1}'. Message: {2}", account.Name, triggerFile.FullName, ex.Message)));
                }
                else
                {
                    // As in ProcessRuleMatching, memory failures are counted by message text, and
                    // an existing recorded exception is kept.
                    if (ex.Message.Contains("Insufficient memory"))
                        BaseImporter.OutOfMemoryExceptionCounter++;

                    if (docProcess.Exceptions?.Any() != true)
                        docProcess.AddException(new ProcessException(new ActivityContainer(), ex));

                    // The finalizer is chosen by whether a workflow was selected before the
                    // failure.
                    if (docProcess.SelectedWorkflow == null)
                        FinalizeImportNoRule(docProcess, true);
                    else
                        FinalizeProcess(docProcess, true);

                    this.progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with xml trigger '{1}'. Message: {2}", account.Name, triggerFile.FullName, ex.Message), ex, null, false));
                    // The global error mail goes out after the failure has been finalized and
                    // reported.
                    BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
                }
            }
            // Reached after any cancellation or handled error.
            return false;
        }
    }
}
