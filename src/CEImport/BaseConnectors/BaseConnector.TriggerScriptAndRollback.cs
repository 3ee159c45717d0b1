/*
 * Runs one trigger-based batch import and undoes its file markers when the import is cancelled.
 * ProcessTriggerScript gathers every file of every document into one ImportInfo file group and
 * then takes one of two paths. In test mode it can download the files into a timestamped folder,
 * run rule matching and report the result as a preview. In live mode it logs the batch, marks each
 * trigger file busy with a .bsy marker and downloads the files into a working folder. It then
 * checks license volume and hands the process to ProcessRuleMatching, or to StoreRuleMatchPending,
 * depending on a service setting. RollBackProcess turns .bsy markers back into their ready form by
 * trigger type, and RollBackProcessToLastStep tries a stored-state rollback first, while
 * ParseTriggerXml reads a trigger XML, optionally through an XSLT, into batch fields and workflow
 * documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using CECommon;
using CECommon.Exceptions;
using CECommon.Interfaces;
using CECommon.Structures;
using CEConnectorKC;
using CEScriptObjects;
using CEImport.Exceptions;
using CEImport.Settings;
using CEImport.Triggers;
using FileInfo = System.IO.FileInfo;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        /// <summary>Script to perform an import batch with one or more documents.</summary>
        /// <param name="batch">SCFileImportBatch with an XML directive for importing a batch or document.</param>
        /// <param name="includeRuleMatching">Indicates whether to do rule matching (true, false)</param>
        public void ProcessTriggerScript(SCFileImportBatch batch, BaseAccountSettings account, int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder, int fileCount)
        {
            // docProcess is created before the try so the catch blocks always have an instance to
            // roll back or finalize, even when the failure happens before either branch replaces
            // it.
            BaseDocumentProcess docProcess = new BaseDocumentProcess { IndexInMessageCollection = indexInCollection, AccountSettings = account };
            // allFiles flattens every file path of every document into one list; it becomes
            // CurrentFileGroup, which RollBackProcess walks to delete .bsy markers, so it is
            // assigned again in each catch.
            var allFiles = new List<CEFileInfo>();
            foreach (SCFileImportDocument importDocument in batch.Documents)
                foreach (string triggerFile in importDocument.Files)
                    allFiles.Add(new CEFileInfo(triggerFile));

            try
            {
                // A cancellation seen before any work only reports and returns, so no markers or
                // log entries have been created and nothing needs rollback.
                if (ct.IsCancellationRequested)
                {
                    progress.Report(new ProgressMessage("Application was stopped! No further processing will be started. Files in progress will be finished...", 0, ProgressTypes.Message));
                    return;
                }
                // The folder name and dates default to the first file of the first document; a
                // batch or first document with no entries makes First() throw, which lands in the
                // general catch.
                var info = new ImportInfo(ImportObjectTypes.FileGroup)
                {
                    Subject = batch.Description,
                    FolderNameFull = batch.Documents.First().Files.First(),
                    DateCreated = new FileInfo(batch.Documents.First().Files.First()).CreationTime,
                    DateReceived = new FileInfo(batch.Documents.First().Files.First()).CreationTime,
                    MessageID = Guid.NewGuid().ToString()
                };
                var escapedBatchDescr = RemoveInvalidPathChars(batch.Description, false);

                // A non-blank description, with invalid path characters removed, replaces the
                // first-file path as both FolderNameFull and FolderName, so such a batch is named
                // after its description.
                if (!string.IsNullOrWhiteSpace(batch.Description))
                {
                    info.FolderNameFull = escapedBatchDescr;
                    info.FolderName = escapedBatchDescr;
                }


                // startProcessTime is taken before any download, so the live branch can use it as
                // both StartProcessTime and StartDownloadTime.
                DateTime startProcessTime = DateTime.Now;

                // Generate a working folder and download all attachments to a medium collection.
                if (IsTest) // If it is a test parse the xml to an importable xml
                {

                    docProcess = new BaseDocumentProcess { IndexInMessageCollection = indexInCollection };
                    // Batch-level fields are copied into new ImportField objects, and the same
                    // list object is then shared by docProcess and info.
                    docProcess.ImportBatchFields = batch.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList();
                    info.ImportFields = docProcess.ImportBatchFields;
                    if (includeRuleMatching) // If it a complete test, match rules now
                    {
                        // The test working folder is named by the current time in yyyyMMddHHmmss
                        // form plus the collection index.
                        docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());

                        // filesCount runs across all documents, not per document, so copies never
                        // collide in the working folder; e.g. documents with a.pdf, b.txt and then
                        // c.pdf, scan give 1.pdf, 2.txt, 3.pdf and 4.none.
                        int filesCount = 0;
                        foreach (SCFileImportDocument importDocument in batch.Documents)
                        {
                            var mediums = new List<Medium>();

                            foreach (string triggerFile in importDocument.Files)
                            {
                                filesCount++;
                                // deconstruct to get filename
                                String ext = Path.GetExtension(removeInvalidPathChars((triggerFile))); // file type
                                // Files without an extension get .none, so the working copy still
                                // has one.
                                if ((string.IsNullOrEmpty(ext)))
                                {
                                    ext = ".none";
                                }
                                // Download file
                                var newfile = Path.Combine(docProcess.AttachmentWorkingFolder, filesCount + ext);
                                handler.DownloadFile(new CEFileInfo(triggerFile), newfile);
                                mediums.Add(new Medium(newfile));
                            }
                            // Create a new workflow document with extra importfields for matching and a medium and add it to the complete info container.
                            var workflowDocument = new WorkflowDocument(string.Join("|", importDocument.Files.Select(p => Path.GetFileName(p))), mediums[0])
                            {
                                ImportFields = importDocument.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList(),
                                Media = mediums
                            };
                            // Each document becomes one child WorkflowDocument named by its
                            // original file names joined with '|' (e.g. 'a.pdf|b.txt'), with
                            // mediums[0] as primary medium; a document with no files throws on
                            // that index when it is built.
                            info.Children.Add(workflowDocument);


                        }

                        // Do the complete rules analysis.
                        docProcess.CurrentFileGroup = allFiles;
                        progress.Report(new ProgressMessage($"Files contained in batch: {filesCount}", 0));
                        (List<StatsRuleStep> statsRuleSteps, ActivityContainer selectedActivityContainer) = docProcess.GetDocProcessExecutionBlock(info, account, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                        // The matching result pair is stored on info so the preview object
                        // reported below carries the matched rules and the chosen container.
                        info.MatchedRules = statsRuleSteps;
                        info.MatchedContainer = selectedActivityContainer;
                        progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));
                        // The account temp folder that docProcess reports is removed recursively
                        // once matching is done.
                        Directory.Delete(docProcess.AccountTempFolder, true);
                    }
                    docProcess.CurrentFileGroup = allFiles;
                    // The reported object is the ImportInfo itself, letting the caller show the
                    // preview; this branch itself creates no .bsy markers or log entries.
                    progress.Report(new ProgressMessage() { Object = info });
                }
                else // Else, files needs to be renamed to .bsy
                {
                    docProcess = new BaseDocumentProcess { IndexInMessageCollection = indexInCollection, AccountSettings = account };
                    docProcess.ImportBatchFields = batch.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList();
                    info.ImportFields = docProcess.ImportBatchFields;
                    if (!IsTest)
                    {
                        // LogInitialObject registers the batch; a false first item means the batch
                        // is already in progress, and the ID in the second item is reported before
                        // the batch is skipped with no markers touched.
                        var logResult = ReportDataHandler.LogInitialObject(imp.BaseSettings.DataBaseSettings, info);
                        if (!logResult.Item1)
                        {
                            progress.Report(new ProgressMessage($"File is already in progress with ID {logResult.Item2} and will be ignored", 0, ProgressTypes.Warning));
                            return;
                        }
                    }

                    int filesCount = 0;
                    foreach (SCFileImportDocument importDocument in batch.Documents)
                    {
                        foreach (string triggerFile in importDocument.Files)
                        {
                            // Each trigger file's state lives in a sibling marker: path plus .rdy
                            // means ready and the same name with .bsy means busy; e.g. in.xml
                            // gives in.xml.rdy and, after ChangeExtension, in.xml.bsy.
                            var newState = triggerFile + ".rdy";
                            handler.ClearStateFiles(newState);
                            // An existing .rdy marker is moved to .bsy, otherwise a .bsy is
                            // generated, so each trigger file gets a busy marker before any
                            // download starts.
                            if (File.Exists(newState))
                            {
                                handler.MoveFile(newState, Path.ChangeExtension(newState, ".bsy"));
                            }
                            else
                            {
                                handler.GenerateBsyFile(Path.ChangeExtension(newState, ".bsy"));
                            }
                        }
                    }
                    // The live working folder sits under the configured temp folder, named by the
                    // account name with spaces removed and the collection index.
                    docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), indexInCollection.ToString());
                    // Download attachments
                    foreach (SCFileImportDocument importDocument in batch.Documents)
                    {
                        var mediums = new List<Medium>();
                        foreach (string triggerFile in importDocument.Files)
                        {
                            // As in the test branch, the counter runs across all documents and
                            // names the copies 1.ext, 2.ext and so on in batch order.
                            filesCount++;
                            // deconstruct to get filename
                            String ext = Path.GetExtension(removeInvalidPathChars((triggerFile))); // file type
                            if ((string.IsNullOrEmpty(ext)))
                            {
                                ext = ".none";
                            }
                            // Download file
                            var newfile =
                                Path.Combine(docProcess.AttachmentWorkingFolder, filesCount + ext);
                            handler.DownloadFile(new CEFileInfo(triggerFile), newfile);
                            mediums.Add(new Medium(newfile));
                        }
                        var workflowDocument = new WorkflowDocument(string.Join("|", importDocument.Files.Select(p => Path.GetFileName(p))), mediums[0])
                        {
                            ImportFields = importDocument.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList(),
                            Media = mediums
                        };
                        info.Children.Add(workflowDocument);
                    }

                    // The volume check runs after markers and downloads, so an out-of-volume batch
                    // reaches the general catch with its .bsy markers in place and is finalized
                    // there as a failure.
                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                        throw new OutOfVolumeException();

                    // Start Download & Import
                    docProcess.ImportBatchFields = info.ImportFields;
                    // Download timing is approximated: the download starts at the process start
                    // and ends now, and rule matching is timed from the same instant.
                    docProcess.StartProcessTime = startProcessTime;
                    docProcess.StartDownloadTime = startProcessTime;
                    docProcess.EndDownloadTime = DateTime.Now;
                    docProcess.StartRuleMatchTime = DateTime.Now;
                    // CurrentFileGroup and Info are set before matching or storing, since
                    // RollBackProcess reads both from docProcess.
                    docProcess.CurrentFileGroup = allFiles;
                    docProcess.Info = info;

                    // Do rule matching
                    if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                    {
                        progress.Report(new ProgressMessage("Performing rule matching..."));

                        // A false result ends the method at once with nothing further reported
                        // here.
                        if (!ProcessRuleMatching(docProcess, false, null))
                            return;
                    }
                    else
                    {
                        // When pending rule matching is not run here, the prepared process is
                        // stored for later together with this connector.
                        StoreRuleMatchPending(docProcess, this);
                    }

                }

            }
            catch (OperationCanceledException)
            {
                // On cancellation, CurrentFileGroup is reset to all batch files so RollBackProcess
                // deletes every .bsy marker even if docProcess was replaced during the run.
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFileGroup = allFiles;

                RollBackProcess(docProcess);
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                // Cancellation may arrive wrapped by task code; only that case is rolled back, and
                // other aggregate errors go to the general handler below.
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFileGroup = allFiles;

                RollBackProcess(docProcess);
            }
            catch (Exception ex)
            {
                // Test runs only report the account object and the message; live runs record the
                // failure, finalize the process and send an error mail.
                if (IsTest)
                {
                    progress.Report(new ProgressMessage() { Object = account});
                    progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with script import. Message: {ex.Message}"));
                }
                else
                {
                    // Out-of-memory failures are recognised by their message text and counted once
                    // per failed batch.
                    if (ex.Message.Contains("Insufficient memory"))
                        BaseImporter.OutOfMemoryExceptionCounter++;

                    // A ProcessException is added only when none has been recorded, so exceptions
                    // recorded earlier are kept as they are.
                    if ((docProcess.Exceptions == null) || (!docProcess.Exceptions.Any()))
                        docProcess.AddException(new ProcessException(new ActivityContainer(), ex));

                    // With no workflow selected yet the no-rule finalization is used, otherwise
                    // the normal one; both are passed true as the error flag.
                    if (docProcess.SelectedWorkflow == null)
                        FinalizeImportNoRule(docProcess, true);
                    else
                        FinalizeProcess(docProcess, true);

                    progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with script import. Message: {ex.Message}", ex, null, false));
                    BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
                }
            }
        }

        private List<WorkflowDocument> ParseTriggerXml(string triggerFile, TriggerFileXml settings, List<ImportField> batchFields)
        {
            var documents = new List<WorkflowDocument>();
            // A null XmlResolver stops the document from resolving external resources such as DTDs
            // while it loads.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            var count = 0;
            // Up to eleven load attempts are made with a 100 ms pause after each sharing or lock
            // failure. If every attempt fails, the IOException of the last one is thrown.
            while (count <= 10)
            {
                try
                {
                    // In the Connectors executable the trigger path is read as given; elsewhere
                    // the .bsy file beside it is read.
                    xmlDoc.Load(triggerFile + (CECommon.Global.ExecutingAssembly == ExecutingAssembly.Connectors ? "" : ".bsy"));
                }
                catch (IOException ioExc)
                {
                    // The low 16 bits of the HRESULT hold the Win32 error code; e.g. 0x80070020
                    // masked with 0xFFFF gives 0x20, which is 32.
                    var exceptionCode = Marshal.GetHRForException(ioExc) & ((1 << 16) - 1);
                    // If the file is processed, the file is read, just wait for a while. The last
                    // failed attempt is rethrown.
                    if ((exceptionCode == 32 || exceptionCode == 33) && count < 10)
                    {
                        Thread.Sleep(100);
                        count++;
                    }
                    else
                        throw;
                    // continue retries after the wait, while a successful load falls through to
                    // break and leaves the loop.
                    continue;
                }
                break;
            }
            var ResultText = "";
            var writerSettings = new XmlWriterSettings();
            XslCompiledTransform xslt = new XslCompiledTransform();
            xmlDoc.XmlResolver = null; // This is done to overcome security exception in core (https://github.com/dotnet/corefx/issues/37772)
            xmlDoc.PreserveWhitespace = true;
            var dEncoding = Encoding.UTF8;
            writerSettings.Indent = true;
            writerSettings.Encoding = dEncoding;
            // When an XSL file is configured, the loaded XML is transformed and the result
            // replaces xmlDoc, so the parsing below always works on the transformed form.
            if (!string.IsNullOrWhiteSpace(settings.XslFileName))
            {
                using (StringReader sr = new StringReader(xmlDoc.InnerXml))
                using (XmlReader xr = XmlReader.Create(sr))
                {
                    xslt = new XslCompiledTransform();
                    xslt.Load(settings.XslFileName);
                    using (StringWriter sw = new StringWriter())
                    using (XmlWriter xw = XmlWriter.Create(sw, writerSettings))
                    {
                        // perform the actual XSL transformation
                        xslt.Transform(xr, xw);
                        // store the result in a string (ResultText)
                        ResultText = sw.ToString().Replace("encoding=\"utf-16\"?>", "encoding=\"" + dEncoding.BodyName + "\"?>");
                        // The utf-16 declaration carried by the StringWriter output is replaced
                        // with dEncoding's body name, utf-8, before the text is reloaded.
                        xmlDoc.LoadXml(ResultText);
                    }
                }
            }

            // The result, after any XSL, must have an OctoboxImport root with a Batch child; if
            // either is missing, SelectSingleNode returns null and this line throws.
            var batchNode = xmlDoc.SelectSingleNode("OctoboxImport").SelectSingleNode("Batch");
            // Batch-level Field elements are appended to the caller's batchFields list from their
            // Name and Value attributes; a Field missing either attribute throws.
            var fields = batchNode.SelectSingleNode("Fields");
            if (fields != null)
            {
                foreach (XmlNode field in fields.SelectNodes("Field"))
                {
                    batchFields.Add(new ImportField(field.Attributes["Name"].Value, field.Attributes["Value"].Value));
                }
            }

            var documentsNode = batchNode.SelectSingleNode("Documents");
            if (documentsNode != null)
            {
                foreach (XmlNode document in documentsNode.SelectNodes("Document"))
                {
                    // Each Document starts with an empty name and medium, and its default media
                    // are cleared so only the listed files remain.
                    var newDoc = new WorkflowDocument("", "");
                    newDoc.Media.Clear();
                    if (newDoc.ImportFields == null)
                        newDoc.ImportFields = new List<ImportField>();

                    var fieldsDocument = document.SelectSingleNode("Fields");
                    if (fieldsDocument != null)
                    {
                        foreach (XmlNode field in fieldsDocument.SelectNodes("Field"))
                        {
                            newDoc.ImportFields.Add(new ImportField(field.Attributes["Name"].Value, field.Attributes["Value"].Value));
                        }
                    }

                    var filesDocument = document.SelectSingleNode("Files");
                    // The first File's ImportFileName becomes OriginalFileName, and every File,
                    // the first included, is added as a medium; a Document without a Files element
                    // throws because filesDocument is null.
                    var firstFile = true;
                    // Find (or at least first)
                    foreach (XmlNode file in filesDocument.SelectNodes("File"))
                    {
                        if (firstFile)
                        {
                            newDoc.OriginalFileName = file.Attributes["ImportFileName"].Value;
                            firstFile = false;
                        }

                        newDoc.Media.Add(new Medium(file.Attributes["ImportFileName"].Value));
                    }
                    documents.Add(newDoc);
                }
            }

            // Documents are returned in XML order, and batch fields come back through the
            // batchFields argument.
            return documents;
        }

        public virtual void RollBackProcessToLastStep(BaseDocumentProcess docProcess)
        {
            // A stored-state rollback is tried first; only when it returns false is the file-based
            // rollback used, except for API file groups, which must have stored state and throw
            // instead.
            if (!ReportDataHandler.RollBackToLastState(docProcess, BaseImporter.BaseSettings.DataBaseSettings))
            {   //The handler couldn't handle it this way so we either don't have a stored state or the object type is not supported.
                if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupAPI)
                    throw new NotImplementedException("Object type FileGroupApi has no stored state which is invalid");
                else
                    RollBackProcess(docProcess); //Based on the trigger type the file is removed as .bsy or moved back to .rdy
            }
        }

        /// <summary>
        /// Move the process files back to ready.
        /// </summary>
        /// <param name="docProcess"></param>
        public virtual void RollBackProcess(BaseDocumentProcess docProcess, bool removeProcess = true)
        {
            // The message is sent only when a progress reporter is present.
            progress?.Report(new ProgressMessage($"Performing full rollback - removeProcess: {removeProcess}",docProcess.ProcessId));
            // A single file's .bsy marker is undone by trigger type: MinTimeModified deletes it,
            // TriggerSimple renames it to .rdy and TriggerXml renames it back to the bare file
            // name, e.g. in.xml.bsy to in.xml.
            if ((docProcess.CurrentFile != null) && File.Exists(docProcess.CurrentFile.FullName + ".bsy"))
            {
                switch (docProcess.AccountSettings.TriggerType)
                {
                    case TriggerTypes.MinTimeModified:
                        File.Delete(docProcess.CurrentFile.FullName + ".bsy");
                        break;
                    case TriggerTypes.TriggerSimple:
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName + ".rdy");
                        break;
                    case TriggerTypes.TriggerXml:
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);
                        break;
                    default:
                        // Any other trigger type throws here, before the process record is removed
                        // or group markers are deleted.
                        throw new Exception("Unhandled trigger type: " + docProcess.AccountSettings.TriggerType);
                }
            }
            // Or a foldername
            if ((docProcess.CurrentFolder != null) && File.Exists(docProcess.CurrentFolder.FullName + ".bsy"))
            {
                // Folder triggers support only MinTimeModified and TriggerSimple; TriggerXml and
                // any other type throw.
                switch (docProcess.AccountSettings.TriggerType)
                {
                    case TriggerTypes.MinTimeModified:
                        File.Delete(docProcess.CurrentFolder.FullName + ".bsy");
                        break;
                    case TriggerTypes.TriggerSimple:
                        File.Move(docProcess.CurrentFolder.FullName + ".bsy", docProcess.CurrentFolder.FullName + ".rdy");
                        break;
                    default:
                        throw new Exception("Unhandled triggertype: " + docProcess.AccountSettings.TriggerType);
                }
            }

            // removeProcess defaults to true; passing false keeps the stored process record while
            // markers are still undone.
            if (removeProcess)
                ReportDataHandler.RemoveProcess(docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings);

            if (docProcess.CurrentFileGroup != null)
            {
                // Each file of the group loses its .bsy marker whatever the trigger type, which is
                // how markers created per file by ProcessTriggerScript are cleared.
                foreach (CEFileInfo file in docProcess.CurrentFileGroup)
                {
                    if (File.Exists(file.FullName + ".bsy"))
                        File.Delete(file.FullName + ".bsy");
                }
            }

            // API file groups also get their import folders reset after the markers are handled.
            if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupAPI)
                docProcess.ResetApiImportFolders();
        }
    }
}
