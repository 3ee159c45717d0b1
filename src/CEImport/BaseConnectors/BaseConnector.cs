/*
 * Provides the shared base for import connectors: the constructor wires a progress reporter,
 * cancellation token, field populator and report data handler together, and starts an inactivity
 * timer only when error-handling settings exist. ProcessMessage picks a branch from the account's
 * selected execution container: finalize, ignore or import. Each branch logs the initial process
 * first, and the import branch hands over to ParseMessageThreaded, which either parses from the
 * start or resumes the workflow. ParseMessageThreaded also archives, finalizes and notifies on
 * failure. StoreExtInfo hashes each exported document and stores the results, while
 * StoreRuleMatchPending and StoreWorkflow serialize the batch to batch.json and log a pending
 * state so the batch can be resumed later.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using Aspose.Email;
using CECommon;
using CECommon.Exceptions;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Settings;
using CEStructures;
using Telerik.Reporting;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Implements base funtionalities for import connectors
    /// </summary>
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Reporter shared with the ReportDataHandler built in the constructor and with each
        /// FileConverter created during resume; it is also exposed through the Progress property.
        /// </summary>
        protected IProgress<ProgressMessage> progress;
        /// <summary>
        /// Token passed unchanged to ReportDataHandler and to every FileConverter this class
        /// creates.
        /// </summary>
        public  System.Threading.CancellationToken ct;

        #region Constructors
        /// <summary>
        /// Creates an instance of type BaseConnector
        /// </summary>
        /// <param name="imp">The instance of type Importer associated with the connector</param>
        /// <param name="isTest">Indicates if the process is in test mode</param>
        /// <param name="progress">Object that reports progress messages</param>
        /// <param name="ct">Cancellation Token</param>
        public BaseConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct)
        {
            this.imp = imp;
            this.isTest = isTest;
            this.progress = progress;
            this.ct = ct;
            // Must be assigned before the next line, because ReportDataHandler receives this
            // populator in its constructor.
            BaseFieldPop = new FieldPopulator();
            this.ReportDataHandler = new ReportDataHandler(BaseFieldPop, progress, ct);

            
            // Without error-handling settings the timer is never created and
            // timeoutNotificationTimer stays null, so any code starting or stopping it must check
            // for null first.
            if (CEBaseSettings.MainErrorHandlingSettings != null)
            {
                // System.Timers.Timer takes its interval in milliseconds, so ActivityTimeout is
                // read as milliseconds.
                timeoutNotificationTimer = new Timer(CEBaseSettings.MainErrorHandlingSettings.ActivityTimeout);
                // With AutoReset off, the timer raises Elapsed once per Start instead of
                // repeatedly.
                timeoutNotificationTimer.AutoReset = false;
                timeoutNotificationTimer.Elapsed += TimeoutNotificationTimer_Elapsed;
            }
        }
        #endregion

        #region Protected Properties
        /// <summary>
        /// Gets the object that reports progress messages
        /// </summary>
        protected IProgress<ProgressMessage> Progress
        {
            get { return progress; }
        }

        /// <summary>
        /// Gets the cancellation token of the connector
        /// </summary>
        protected System.Threading.CancellationToken Ct
        {
            get { return ct; }
        }

        /// <summary>
        /// Gets the current instance of Importer assigned for the BaseConnector
        /// </summary>
        protected internal Importer BaseImporter
        {
            get { return imp; }
        }

        /// <summary>
        /// Gets an instance of FieldPopulator associated with the connector
        /// </summary>
        protected internal FieldPopulator BaseFieldPop { get; private set; }

        /// <summary>
        /// Gets or sets the instance of ReportDataHandler for all import operations
        /// </summary>
        protected ReportDataHandler ReportDataHandler { get; set; }
        #endregion

        #region Public Properties
        /// <summary>
        /// Indicates if the process is in test mode
        /// </summary>
        public bool IsTest
        {
            get { return isTest; }
        }
        #endregion

        #region Private fields        
        private Object thisLock = new Object();

        private BaseHandler handler;
        /// <summary>
        /// Null when MainErrorHandlingSettings was null at construction.
        /// </summary>
        protected Timer timeoutNotificationTimer;

        private bool isTest;
        private Importer imp;
        #endregion

        #region Public methods
        /// <summary>
        /// Disconnects the connector
        /// </summary>
        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Multi threaded processing for tasks of more than 1 in the ImportSettings
        /// </summary>
        /// <param name="docProcess">BaseDocumentProcessInstance</param>
        /// <param name="isResumeValidation">Whether or not the instance resumes from validation level</param>
        public void ParseMessageThreaded(BaseDocumentProcess docProcess, bool isResumeValidation, bool isResumeInternal, ProcessStates processState)
        {
            try
            {

                // To start everything from the beginning, first call ParseMessage, else, ProcessWorkflow

                int newId = docProcess.EntityProcess.Id;
                // Either resume flag sends the batch straight into ProcessWorkflow; only when both
                // are false is the message parsed from the beginning.
                if (isResumeInternal || isResumeValidation)
                {
                    progress.Report(new ProgressMessage("Resuming workflow", newId));
                    // A new FileConverter is built for each resume, sharing this connector's
                    // progress reporter and token and tagged with the process id.
                    ProcessWorkflow(new CEActFileConverter.FileConverter(progress, newId, ct), docProcess, this, isResumeValidation, isResumeInternal, processState, false);
                }
                else
                {
                    progress.Report(new ProgressMessage("Parsing message", newId));
                    ParseMessage(docProcess);
                }
            }
            catch (UnsupportedTypeException ex)
            {
                // Even an unsupported document is counted once against the licensed document
                // volume.
                BaseImporter.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(1, docProcess);

                // A new empty ActivityContainer is used because the failure is not tied to any
                // workflow activity.
                docProcess.AddException(new ProcessException(new CEImport.Settings.ActivityContainer(), ex)); //new ActivityContainer
                progress.Report(new ProgressMessage(ex.Message, ex, docProcess, false));

                // A failed archive is only reported, so the batch is still marked failed and
                // finalized below.
                try
                {
                    ArchiveMessageError(docProcess);
                }
                catch (Exception exAr)
                {
                    progress.Report(new ProgressMessage(exAr.Message, exAr, docProcess, false));
                }

                // Appends with a " | " separator only when a note already exists. For example,
                // note "A" plus message "B" gives "A | B", while an empty note gives just "B".
                docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + ex.Message;
                // The state is set to FAILED before FinalizeProcess runs, so finalization sees the
                // failed state.
                docProcess.EntityProcess.ProcessState = ProcessStates.FAILED;
                try
                {
                    FinalizeProcess(docProcess, true);
                }
                catch (Exception eFin)
                {
                    docProcess.AddException(new ProcessException(new CEImport.Settings.ActivityContainer(), eFin)); //new ActivityContainer
                    progress.Report(new ProgressMessage(eFin.Message, eFin, docProcess, false));
                    docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? eFin.Message : " | " + eFin.Message);
                    // Error mails go out only when finalization itself fails.
                    SendNotificationMailsError(docProcess);
                }

                //do not throw since this is only in case of not supportedTypeException
            }
            catch (Exception ex)
            {
                try
                {
                    // The out-of-memory count relies on a substring match against the exception
                    // text.
                    if (ex.Message.Contains("Insufficient memory"))
                    {
                        imp.OutOfMemoryExceptionCounter += 1;
                    }

                    docProcess.AddException(new ProcessException(new CEImport.Settings.ActivityContainer(), ex));
                    try
                    {
                        ArchiveMessageError(docProcess);
                    }
                    catch (Exception exAr)
                    {
                        progress.Report(new ProgressMessage(exAr.Message, exAr, docProcess, false));
                    }
                    progress.Report(new ProgressMessage(ex.Message, ex, docProcess, false));
                    // FinalizeProcess runs inside the try, so if it throws, the handler below
                    // records that second error too.
                    FinalizeProcess(docProcess, true);
                }
                catch (Exception ex2)
                {
                    docProcess.AddException(new ProcessException(new CEImport.Settings.ActivityContainer(), ex2));

                    progress.Report(new ProgressMessage(ex2.Message, ex2, docProcess, false));

                    docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? ex2.Message : " | " + ex2.Message);
                    SendNotificationMailsError(docProcess);
                    // ExceptionDispatchInfo rethrows the original exception with its original
                    // stack trace. Because it leaves the inner catch, the rethrow at the end of
                    // the outer catch is not reached on this path.
                    if (ex is CEImport.Exceptions.OutOfVolumeException) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
                // OutOfVolumeException is the only exception that leaves this method; every other
                // failure is recorded and swallowed after finalization.
                if (ex is CEImport.Exceptions.OutOfVolumeException) throw;
            }
            finally
            {
                // EndProcessTime is stamped on every exit, including the rethrown out-of-volume
                // case.
                docProcess.EndProcessTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Process the master/attachment container via the register defined in the default account settings
        /// </summary>
        /// <param name="docProcess">The document process to handle</param>
        /// <param name="mo">The imported object</param>
        protected bool ProcessMessage(BaseDocumentProcess docProcess, IImportInfo mo)
        {
            BaseAccountSettings acc = docProcess.AccountSettings;
            ActivityContainer dac = docProcess.AccountSettings.SelectedExecutionContainer;
            int newId = docProcess.EntityProcess.Id;

            // The end time is set here as well; on the import branch, ParseMessageThreaded
            // overwrites it later in its finally block.
            docProcess.EndProcessTime = DateTime.Now;

            // True only for a subsequent object that already has a nonzero imported object id.
            bool logSubsequentMetaObject = docProcess.Info.ObjectType == ImportObjectTypes.SubsequentObject && docProcess.ImportedObjectId != 0;

            switch (dac.ActivityType)
            {
                case ActivityTypes.FinalizeEx:
                    // Only the finalize branch counts against the document volume; ignored objects
                    // are not counted.
                    BaseImporter.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(1, docProcess);

                    progress.Report(new ProgressMessage(this.CreateLogMessage(LogMessages.RuleFinalize, mo, dac), newId));
                    docProcess.InitProcessAction = InitProcessActions.LogAndFinalize;
                    // If the initial log fails, the method returns false before finalizing, and
                    // the object stays unprocessed.
                    if (!ReportDataHandler.LogInitialProcess(imp.BaseSettings.DataBaseSettings, mo, docProcess, false, logSubsequentMetaObject))
                    {
                        progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", newId));
                        return false;
                    }
                    FinalizeProcess(docProcess, false);
                    break;
                case ActivityTypes.IgnoreEx:
                    progress.Report(new ProgressMessage(this.CreateLogMessage(LogMessages.RuleIgnore, mo, dac), newId));
                    docProcess.InitProcessAction = InitProcessActions.LogAndIgnore;
                    if (!ReportDataHandler.LogInitialProcess(imp.BaseSettings.DataBaseSettings, mo, docProcess, false, logSubsequentMetaObject))
                    {
                        progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", newId));
                        return false;
                    }
                    FinalizeProcess(docProcess, false);
                    break;

                default:
                    progress.Report(new ProgressMessage(this.CreateLogMessage(LogMessages.RuleImport, mo, dac), newId));
                    // The folder name uses the account name with spaces removed and the message
                    // index. For example, account "Main Account" at index 2 uses "MainAccount" and
                    // "2".
                    docProcess.GenerateWorkingFolder(imp.FolderSettings.TempFolder, acc.Name.Replace(" ", ""), docProcess.IndexInMessageCollection.ToString());
                    imp.AddBlockMessage("Created message folder: " + docProcess.MsgWorkingFolder, newId);
                    docProcess.InitProcessAction = InitProcessActions.LogAndImport;
                    if (!ReportDataHandler.LogInitialProcess(imp.BaseSettings.DataBaseSettings, mo, docProcess, false, logSubsequentMetaObject))
                    {
                        progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", newId));
                        return false;
                    }
                    // Only XML triggers whose process-id XPath contains "/" get the process id
                    // written back into their busy file.
                    if (docProcess.AccountSettings.Trigger is CEImport.Triggers.TriggerFileXml)
                    {
                        var trig = docProcess.AccountSettings.Trigger as CEImport.Triggers.TriggerFileXml;
                        if(trig.XPathProcessIdAttribute?.Contains("/") ?? false)
                            UpdateTriggerXmlProcessId(docProcess);
                    }
                    // The initial execution is logged before parsing starts, so it exists even if
                    // parsing throws.
                    ReportDataHandler.LogInitialExecution(docProcess, imp.BaseSettings.DataBaseSettings);
                    // Passing false, false and Unknown makes ParseMessageThreaded parse the
                    // message from the start rather than resume.
                    ParseMessageThreaded(docProcess, false, false, ProcessStates.Unknown);
                    break;
            }
            // Reached by all three branches once the initial log succeeds.
            return true;
        }

        /// <summary>
        /// Writes the current ProcessId into the trigger's ".bsy" file at the configured XPath,
        /// either updating an existing node or creating the attribute.
        /// </summary>
        private void UpdateTriggerXmlProcessId(BaseDocumentProcess docProcess)
        {
            var trigger = docProcess.AccountSettings.Trigger as CEImport.Triggers.TriggerFileXml;
            var doc = new System.Xml.XmlDocument();
            doc.Load(docProcess.CurrentFile.FullName + ".bsy");
            // When the XPath already selects a node, only its value is replaced.
            var node = doc.SelectSingleNode(trigger.XPathProcessIdAttribute);
            if (node == null)
            {
                // The attribute doesn't exist yet, so create it
                var processedNodePath = trigger.XPathProcessIdAttribute.Substring(0, trigger.XPathProcessIdAttribute.LastIndexOf("/"));
                var processedNode = doc.SelectSingleNode(processedNodePath);
                if (processedNode == null)
                    throw new Exception("Processed node " + processedNodePath + " does not exist in the trigger file");
                ((System.Xml.XmlElement)processedNode).SetAttribute(trigger.XPathProcessIdAttribute.Substring(trigger.XPathProcessIdAttribute.LastIndexOf("@") + 1), docProcess.ProcessId.ToString());
            }
            else
            {
                // The attribute exists, so update it
                node.Value = docProcess.ProcessId.ToString();
            }
            // Saves back to the same ".bsy" path it was loaded from.
            doc.Save(docProcess.CurrentFile.FullName + ".bsy");
        }


        /// <summary>
        /// Stores the hash for origincal documents by processing the files and creating a SHA1 hash
        /// </summary>
        /// <param name="docProcess">The document process whose documents are stored</param>
        protected void StoreExtInfo(BaseDocumentProcess docProcess)
        {
            List<ExtInfo> extInfoList = new List<ExtInfo>();
            // The counter is shared by both loops, so error documents continue the numbering. For
            // example, three export documents get DocIndex 1 to 3, and the first error document
            // gets 4.
            int i = 1;
            foreach (var doc in docProcess.AllExportDocuments)
            {
                string id = null;
                // For a document taken from an inherited message, the date and id come from that
                // message; the id must be longer than 4 characters, or the whole batch aborts.
                if (docProcess.GetDocInheritedMessageFrom(doc) != null)
                {
                    doc.ExtInfoDateReceived = docProcess.GetDocInheritedMessageDateReceived(doc).Value;
                    id = docProcess.GetDocInheritedMessageId(doc);
                    // Angle brackets are stripped, so "<12345>" becomes "12345".
                    if (!string.IsNullOrWhiteSpace(id) && id.Length > 4)
                        id = id.Replace("<", "").Replace(">", "");
                    else
                        throw new Exception("MessageId should never be null or empty at this point");
                }
                else
                    doc.ExtInfoDateReceived = (new System.IO.FileInfo(doc.Media.First().FileName)).LastWriteTime;

                
                byte[] hashValue = null;
                // Inherited documents are not hashed; their message id is stored as the hash
                // instead.
                if (doc.OriginType != OriginTypes.InheritedMail && doc.OriginType != OriginTypes.InheritedFile)
                {
                    // The file is read through a 1,200,000-byte buffer while SHA1 streams over it.
                    using (var stream = new System.IO.BufferedStream(
                        System.IO.File.OpenRead(doc.StoredFullName),
                        1200000))
                    {
                        using (var sha1 = System.Security.Cryptography.SHA1.Create())
                        {
                            hashValue = sha1.ComputeHash(stream);
                        }
                    }
                }
                extInfoList.Add(new ExtInfo
                {
                    ProcessId = docProcess.ProcessId,
                    DocIndex = i++,
                    DateReceived = doc.ExtInfoDateReceived,
                    Hash = doc.OriginType == OriginTypes.InheritedMail || doc.OriginType == OriginTypes.InheritedFile ? id : BytesToString(hashValue),
                    DocumentId = doc.DocumentId,
                    ParentId = id ?? doc.OriginalFileName,
                    FileName = System.IO.Path.GetFileName(doc.UserFileName) + System.IO.Path.GetExtension(doc.OriginalFileName),
                });
            }
            // Error documents are handled exactly like export documents so that they get a hash
            // and an index too.
            foreach (var doc in docProcess.AllExportDocumentsError)
            {
                string id = null;
                if (docProcess.GetDocInheritedMessageFrom(doc) != null)
                {
                    doc.ExtInfoDateReceived = docProcess.GetDocInheritedMessageDateReceived(doc).Value;
                    id = docProcess.GetDocInheritedMessageId(doc);
                    if (!string.IsNullOrWhiteSpace(id) && id.Length > 4)
                        id = id.Replace("<", "").Replace(">", "");
                    else
                        throw new Exception("MessageId should never be null or empty at this point");
                }
                else
                    doc.ExtInfoDateReceived = (new System.IO.FileInfo(doc.Media.First().FileName)).LastWriteTime;


                byte[] hashValue = null;
                if (doc.OriginType != OriginTypes.InheritedMail && doc.OriginType != OriginTypes.InheritedFile)
                {
                    using (var stream = new System.IO.BufferedStream(
                        System.IO.File.OpenRead(doc.StoredFullName),
                        1200000))
                    {
                        using (var sha1 = System.Security.Cryptography.SHA1.Create())
                        {
                            hashValue = sha1.ComputeHash(stream);
                        }
                    }
                }
                extInfoList.Add(new ExtInfo
                {
                    ProcessId = docProcess.ProcessId,
                    DocIndex = i++,
                    DateReceived = doc.ExtInfoDateReceived,
                    Hash = doc.OriginType == OriginTypes.InheritedMail || doc.OriginType == OriginTypes.InheritedFile ? id : BytesToString(hashValue),
                    DocumentId = doc.DocumentId,
                    ParentId = id ?? doc.OriginalFileName,
                    FileName = System.IO.Path.GetFileName(doc.UserFileName) + System.IO.Path.GetExtension(doc.OriginalFileName),
                });
            }

            // One document with an empty hash aborts the whole list before anything is stored.
            var invalidDoc = extInfoList.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Hash));
            if (invalidDoc != null)
                throw new Exception("Batch contains invalid documents without hash and cannot be processed: " + invalidDoc.FileName);

            ReportDataHandler.StoreExtInfoList(imp.BaseSettings, docProcess.ProcessId, extInfoList);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff" and a 20-byte
        /// SHA1 digest becomes 40 characters.
        /// </summary>
        private string BytesToString(byte[] bytes)
        {
            String hash = "";
            foreach (var b in bytes)
                hash += b.ToString("x2");
            return hash;
        }

        /// <summary>
        /// Stores a PMessage for the docprocess for later resuming if stepping is involved
        /// </summary>
        /// <param name="docProcess">The BaseDocumentProcess that holds the batch and messages as well as the workflow</param>
        public void StoreRuleMatchPending(BaseDocumentProcess docProcess, BaseConnector conn)
        {
            // An empty id means no workflow activity has been chosen yet; rule matching decides it
            // later.
            docProcess.NextActivityId = Guid.Empty;

            // A placeholder activity named "RuleMatching" with an empty Id is used only for
            // logging the step.
            var activity = new CEImport.Settings.ActivityContainer() { Name = "RuleMatching", Id = Guid.Empty };

            // The true flag is passed here, and the result is not checked, unlike in
            // ProcessMessage.
            ReportDataHandler.LogInitialProcess(imp.BaseSettings.DataBaseSettings, docProcess.Info, docProcess, true, false);

            if (docProcess.Info.CurrentMailMessage != null)
            {
                // Mail batches are saved as EML. The path returned by SaveMessageToPath replaces
                // the generated one and becomes the stored path.
                docProcess.CurrentMessagePath = docProcess.GenerateMessageFileName("0");
                docProcess.CurrentMessagePath = SaveMessageToPath(docProcess.CurrentMessage as MailMessage, MessageSaveFormats.EML, docProcess.CurrentMessagePath, docProcess.ProcessId);
            }
            docProcess.StoreProcessId();

            //Save PDocumentProcess as serialized file
            var apiBatchFileName = System.IO.Path.Combine(docProcess.ApiImportFolder, "batch.json");
            // The whole document process is serialized into the API import folder so it can be
            // restored later.
            CECommon.Crypto.SerializeDocProcess(apiBatchFileName, docProcess);

            // The path is recorded on the entity so a resumed run can locate the serialized batch.
            docProcess.EntityProcess.ExternalProcessObjectPath = apiBatchFileName;

            LogStartProcessStep(docProcess, activity, ActivityStates.SUCCEEDED, true, true, false);

            // Marks the process RULE_MATCH_PENDING with the step succeeded.
            ReportDataHandler.LogRuleMatchPending(imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.SUCCEEDED, ProcessStates.RULE_MATCH_PENDING);

            progress.Report(new ProgressMessage($"Batch stored with ID {docProcess.EntityProcess.Id} for later processing", docProcess.EntityProcess.Id, ProgressTypes.INDIVIDUAL));
            progress.Report(new ProgressMessage("Suspending batch for rule matching", docProcess.EntityProcess.Id, ProgressTypes.MAIN));
        }


        /// <summary>
        /// Stores a PMessage for the docprocess for later resuming if stepping is involved
        /// </summary>
        /// <param name="docProcess">The BaseDocumentProcess that holds the batch and messages as well as the workflow</param>
        public void StoreWorkflow(BaseDocumentProcess docProcess, BaseConnector conn)
        {
            var storeWorkflow = docProcess.SelectedWorkflow;
            // The activity at index 0 is treated as the input connector; the list must not be
            // empty.
            var firstActivity = storeWorkflow.Activities[0];

            //copy potential ocr data from sc files
            foreach (var doc in docProcess.Attachments)
            {
                // Attachments are matched to the imported children by exact StoredFullName, and
                // media by exact FileName.
                var origin = docProcess.Info.Children.FirstOrDefault(p => p.StoredFullName.Equals(doc.StoredFullName));
                if (origin != null)
                    foreach (var media in doc.Media)
                    {
                        var smedia = origin.Media.FirstOrDefault(p => p.FileName.Equals(media.FileName));
                        if (smedia != null)
                        {
                            // OCR results and validation pages are appended rather than replaced,
                            // so running this twice would duplicate them.
                            media.OcrResults.AddRange(smedia.OcrResults);
                            media.ValidationPages.AddRange(smedia.ValidationPages);
                        }
                    }
            }

            ActivityContainer.LogBatchStructure(docProcess, docProcess.EntityProcess.Id, progress, firstActivity.Name, ActivityTypes.InputConnector, firstActivity.SettingsName);
            // The next activity is the target of the first activity's single end point.
            docProcess.NextActivityId = firstActivity.SingleEndPoint.TargetId;

            // First throws if no activity in the workflow has the next activity's id.
            var target = storeWorkflow.Activities.First((p) => p.Id == docProcess.NextActivityId);
            
            progress.Report(new ProgressMessage("Import completed. Suspending batch for further processing", docProcess.EntityProcess.Id, ProgressTypes.MAIN));

            //Save PDocumentProcess as serialized file
            var apiBatchFileName = System.IO.Path.Combine(docProcess.ApiImportFolder, "batch.json");
            CECommon.Crypto.SerializeDocProcess(apiBatchFileName, docProcess);

            docProcess.EntityProcess.ExternalProcessObjectPath = apiBatchFileName;

            // Logs the start of the target step, not the input connector.
            LogStartProcessStep(docProcess, target, ActivityStates.SUCCEEDED, true, false, true);

            // Marks the process IMPORT_PENDING so it waits for later processing.
            ReportDataHandler.LogImportPending(imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.SUCCEEDED, ProcessStates.IMPORT_PENDING);
        }

        /// <summary>
        /// Method to process a test batch
        /// </summary>
        public bool ProcessWorkflowTest(CEActFileConverter.FileConverter fileConverter, BaseDocumentProcess docProcess, BaseConnector conn)
        {
            // Test batches always run with no resume flags and start from READY_FOR_PROCESSING.
            return ProcessWorkflow(fileConverter, docProcess, conn, false, false, ProcessStates.READY_FOR_PROCESSING, false);
        }
        #endregion
    }
}
