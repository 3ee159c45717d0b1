/*
 * Handles the bookkeeping and attachment work around one document process. It records completion
 * and can write the whole process object to a JSON state file. It archives errors and sends error
 * and timeout notification mails. It decides whether an attachment is ignored, imported or
 * rejected, repairing missing extensions on disk, and writes the attachments and inline resources
 * of a mail into a working folder as child documents. The activity timeout alert relies on shared
 * state: StartActivityTimeoutTask restarts timeoutNotificationTimer and stores the current process
 * and activity in two properties, and the Elapsed handler later reads them to send the alert mail.
 */
using System.Security.Cryptography;
using System.Timers;
using CEActArchive;
using CEActArchive.Settings;
using CEActFileConverter;
using CEActMailNotification;
using CEActMailNotification.Settings;
using CEActStuf;
using CECommon;
using CECommon.Exceptions;
using CECommon.Interfaces;
using CECommon.Structures;
using CEConnectorKC;
using CEImport;
using CEImport.Settings;
using Newtonsoft.Json;
using Workflow = CEImport.Settings.Workflow;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        #region Methods
        /// <summary>
        /// Stamps the loaded config id on the process and stores its id. When storeState is true,
        /// it serializes the entire docProcess to BatchStatesFolder\&lt;act.Name&gt;.json, records
        /// that path on EntityProcess and marks the activity Completed. It returns the path, or
        /// null when storeState is false, in which case EntityProcess is left untouched.
        /// </summary>
        private string LogImportCompleted(BaseDocumentProcess docProcess, IActivityContainer act, bool storeState)
        {
            // Log to DB
            docProcess.ConfigId = Global.LoadedConfigId;
            docProcess.StoreProcessId();

            string jsonFilePath = null;
            if (storeState)
            {
                // For example, with act.Name "Convert" the state is written to Convert.json in the
                // batch states folder; an earlier file for the same activity is removed before the
                // new one is written.
                jsonFilePath = Path.Combine(docProcess.BatchStatesFolder, act.Name + ".json");
                if (File.Exists(jsonFilePath))
                    File.Delete(jsonFilePath);

                // PreserveReferencesHandling.Objects writes $id/$ref markers, so objects reached
                // twice, or through a cycle, are written once and come back as the same instance.
                // TypeNameHandling.Auto adds $type wherever the runtime type differs from the
                // declared one, so derived types can be rebuilt. DefaultValueHandling.Ignore
                // leaves out default-valued members, and Replace makes deserialization replace
                // collections instead of appending to them.
                var serializer = new JsonSerializer()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new WritablePropertiesOnlyResolver(),
                    TypeNameHandling = TypeNameHandling.Auto,
                    ObjectCreationHandling = ObjectCreationHandling.Replace
                };

                // The using blocks dispose the writer and stream, so the JSON is flushed and the
                // file closed before its path is recorded and returned.
                using (StreamWriter sw = new StreamWriter(jsonFilePath))
                using (var writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, docProcess);
                }

                // Log external activity
                CECommon.Structures.Process exprocess = docProcess.EntityProcess;
                // The path and the Completed state are set only on the storeState branch, after
                // the file has been written successfully; a serialization exception leaves both
                // unchanged.
                exprocess.ExternalProcessObjectPath = jsonFilePath;
                exprocess.ActivityState = ActivityStates.Completed;
            }

            // GetCommandLineArgs()[0] is the program itself, so [1] is the first argument. With no
            // arguments this throws IndexOutOfRangeException, and a non-numeric argument throws
            // FormatException; either happens whether or not state was stored.
            int id = int.Parse(Environment.GetCommandLineArgs()[1]);

            return jsonFilePath;
        }

        /// <summary>
        /// Builds an Archiver for this process with the shared BaseFieldPop and hands it the
        /// workflow's ArchiveSettingsError activity. It then runs the reply-error archiving step,
        /// so both steps happen in that order for each call.
        /// </summary>
        protected void ArchiveMessageError(BaseDocumentProcess docProcess)
        {
            new CEActArchive.Archiver(progress, docProcess.ProcessId)
            {
                FieldPop = BaseFieldPop
            }.ArchiveMessageError(docProcess, docProcess.SelectedWorkflow.GetActivityByType<ArchiveSettingsError>());

            ArchiveMessageReplyError(docProcess);
        }

        /// <summary>
        /// Hold the process and activity that the running timeout timer belongs to. They are
        /// overwritten on every restart, so an alert always names the most recently started
        /// activity.
        /// </summary>
        private BaseDocumentProcess TimeoutActiveDocProcess { get; set; }
        private IActivityContainer TimeoutActiveActivity { get; set; }

        /// <summary>
        /// This method starts the timer for an activity to be finished, if it is finished before the whole process is cancelled.
        /// If the timeout occurs sending notification mail is started.
        /// </summary>
        private void StartActivityTimeoutTask(BaseDocumentProcess docProcess, IActivityContainer act, CancellationToken ctAct)
        {
            // Only non-external activities are timed, and only while timeout alerts are on.
            // ActivityTimeout is in seconds and Interval is in milliseconds, so 300 gives 300000
            // ms. Stop followed by Start resets the countdown, so the timer measures time since
            // the latest activity started, not since the process began.
            if (!docProcess.SelectedWorkflow.ExternalActivities.Contains(act.ActivityType) && CEBaseSettings.MainErrorHandlingSettings.SendAlertMailOnActivityTimeout)
            {
                // Stop previously running timer
                timeoutNotificationTimer.Stop();
                // Set new running time and start it again
                timeoutNotificationTimer.Interval = CEBaseSettings.MainErrorHandlingSettings.ActivityTimeout * 1000;
                timeoutNotificationTimer.Start();

                // These are assigned after Start, and the Elapsed handler reads them without
                // locking; they only change on the timed branch above.
                TimeoutActiveDocProcess = docProcess;
                TimeoutActiveActivity = act;
            }
        }

        /// <summary>
        /// Called after the activity timeout occurs.
        /// </summary>
        private void TimeoutNotificationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first gives at most one alert per start; a System.Timers.Timer with
            // AutoReset true would otherwise raise Elapsed again every interval.
            timeoutNotificationTimer.Stop();

            // No alert is sent once the run is cancelled. Elapsed runs on a thread-pool thread, so
            // this can overlap with the next activity starting.
            if (!ct.IsCancellationRequested)
                SendNotificationActivityTimeout(TimeoutActiveDocProcess, TimeoutActiveActivity);
        }

        /// <summary>
        /// Sends the activity timeout notification mail when activity timeout alerts are on. Can be used directly for just sending the mail.
        /// </summary>
        public void SendNotificationActivityTimeout(BaseDocumentProcess docProcess, IActivityContainer act)
        {
            // A null docProcess is allowed and reports with process id 0. A null act throws inside
            // the try and ends up in the catch. No exception escapes the method; failures are only
            // reported through progress.
            int processId;
            var settings = CEBaseSettings.MainErrorHandlingSettings;

            try
            {
                processId = 0;

                if (docProcess != null)
                    processId = docProcess.EntityProcess.Id;

                // Sending depends on SendAlertMailOnActivityTimeout, the same setting that
                // starts the timer.
                if (settings.SendAlertMailOnActivityTimeout)
                {
                    // The SendAlertMailOnActivityTimeout check is repeated here because the method
                    // is public and can be called without the timer.
                    progress.Report(new ProgressMessage($"Sending activity timeout alert mail to {settings.OutgoingMailErrorTo}", processId));

                    var subject = $"Activity '{act.Description}' has exceeded the maximum process time";

                    var body = BaseFieldPop.ConvertText(
                        CEBaseSettings.MainErrorHandlingSettings.BodyActivityTimeout,
                        docProcess
                        );

                    // Tokens are replaced after field population, for example "over
                    // {CEActivityTimeout} s" with a timeout of 300 becomes "over 300 s". The body
                    // uses act.Name, while the subject uses act.Description.
                    body = body.Replace("{CEActivityTimeout}", CEBaseSettings.MainErrorHandlingSettings.ActivityTimeout.ToString());
                    body = body.Replace("{CEActivityName}", act.Name);

                    var mm = new Aspose.Email.MailMessage()
                    {
                        From = settings.OutgoingMailSettingsError.From,
                        To = settings.OutgoingMailErrorTo,
                        Subject = subject
                    };

                    // Any "html", "</" or "/>" substring marks the body as HTML, so "<p>Late</p>"
                    // goes to HtmlBody and "Timeout 300" goes to Body. The "html" check is
                    // case-sensitive.
                    if (body.Contains("html") || body.Contains("</") || body.Contains("/>"))
                    {
                        mm.HtmlBody = body;
                    }
                    else
                    {
                        mm.Body = body;
                    }

                    // Sends with the error mail settings and the Ct token. The callback forwards
                    // the sender's status text to progress under the same process id.
                    OutgoingMailSender.Send(settings.OutgoingMailSettingsError, mm, Ct, (string msg) => { progress.Report(new ProgressMessage(msg, processId)); });

                    progress.Report(new ProgressMessage($"Email sent successfully", processId));
                }
            }
            catch (Exception ex)
            {
                // The report includes the exception message and stack trace, and passes the
                // exception and docProcess along with them.
                progress.Report(new ProgressMessage($"ERROR: failed to send activity timeout alert email to '{settings.OutgoingMailErrorTo}' ... {ex.Message} : {ex.StackTrace}", ex, docProcess));
            }
        }




        protected void FinalizeAccountProcess()
        {
            try
            {
            }
            finally
            {
                // Disconnect runs from finally, so if it throws, the exception propagates and
                // IsExecutionFinished is not set.
                Disconnect();
            }

            Importer.IsExecutionFinished = true;
        }
        /// <summary>
        /// Drops every character that Path.GetInvalidFileNameChars lists for the current platform,
        /// so "a:b?.pdf" becomes "ab.pdf" on Windows. An empty string returns empty, and a null
        /// string throws at the foreach.
        /// </summary>
        protected string removeInvalidPathChars(string s)
        {
            var result = "";
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var c in s)
            {
                if (!invalidChars.Contains(c))
                    result += c;
            }

            return result;
        }

        /// <summary>
        /// Returns false when the attachment is skipped (ignored format, or unsupported content
        /// with Ignore logic), throws UnsupportedTypeException with Error logic, and otherwise
        /// returns true. Along the way it may rename the stored file and update OriginalFileName
        /// and Media[0].FileName, so doc.Media must have at least one entry on those paths.
        /// </summary>
        protected virtual bool ProcessAttachment(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fileConverter)
        {
            int processId = docProcess.EntityProcess.Id;

            var ws = docProcess.SelectedWorkflow;
            var contentSettings = ws.ContentSettings;

            // Upper-case extension without the dot: "report.pdf" gives "PDF", "scan" gives "", and
            // "a.tar.gz" gives "GZ".
            var type = Path.GetExtension(doc.OriginalFileName).ToUpper().Replace(".", "");

            string msg = "";
            if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
            {
                // With IsStoreInfoAttachments the original name is logged with markers, so
                // "invoice.pdf" becomes "[*]invoice[*].pdf". Otherwise only the stored file name
                // is logged.
                msg = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
            }
            else
            {
                msg = Path.GetFileName(doc.StoredFullName);
            }

            // 1) Check if type is not ignored

            if (ws.ContentSettings.IsIgnoredFileFormat(doc.OriginalFileName))
            {
                // This first ignore check uses the name as received; it is repeated after the
                // extension repair below.
                progress.Report(new ProgressMessage("\t\tIgnoring file format: " + msg, processId));
                return false;
            }

            // An empty extension, or one longer than four characters, counts as missing: "scan"
            // gives "" and "x.backup" gives "BACKUP" (6 characters), so both are repaired.
            if (string.IsNullOrWhiteSpace(type) || type.Length > 4)
            {
                // First looks for a sibling file named "<stored name>." followed by up to three
                // characters, because "?" matches zero or one character. For example, stored "5"
                // next to "5.pdf" finds ".pdf". SingleOrDefault throws InvalidOperationException
                // if more than one sibling matches.
                var guessedAttachment = new DirectoryInfo(Path.GetDirectoryName(doc.StoredFullName)).GetFiles($"{Path.GetFileName(doc.StoredFullName)}.???", SearchOption.TopDirectoryOnly).SingleOrDefault();
                if (guessedAttachment != null && !string.IsNullOrWhiteSpace(guessedAttachment.Extension))
                {
                    // On this path only OriginalFileName gains the found extension; the stored
                    // file and Media entry are not renamed.
                    doc.OriginalFileName = doc.OriginalFileName + guessedAttachment.Extension;

                    if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                    {
                        msg = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
                    }
                    else
                    {
                        msg = Path.GetFileName(doc.StoredFullName);
                    }
                }
                else
                {
                    var filePath = doc.StoredFullName;

                    // Without a sibling, the type is identified from file content. The stored file
                    // is then moved to the same path with that extension (for "…\7" and type "pdf"
                    // this is "…\7.pdf"), and the original name and Media entry follow.
                    type = new FileConverter(progress, docProcess.EntityProcess.Id, ct).IdentifyUnknownFileType(filePath);

                    progress.Report(new ProgressMessage("Attachment " + msg + " has no extension and was identified as '" + type + "'", processId));
                    File.Move(filePath, Path.ChangeExtension(filePath, type));
                    doc.OriginalFileName = Path.ChangeExtension(doc.OriginalFileName, type);

                    if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                    {
                        msg = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
                    }
                    else
                    {
                        msg = Path.GetFileName(doc.StoredFullName);
                    }

                    doc.Media[0].FileName = Path.ChangeExtension(doc.StoredFullName, type);
                }


            }

            // 2) Content and unsupported logic

            if (ws.ContentSettings.IsIgnoredFileFormat(doc.OriginalFileName))
            {
                // Checked again because OriginalFileName may now carry an extension that was found
                // above.
                progress.Report(new ProgressMessage("\t\tIgnoring file format: " + msg, processId));
                return false;
            }

            if (ws.ContentSettings.IsValidContent(doc.OriginalFileName))
            {
                string attachmentPath = "";
                progress.Report(new ProgressMessage("Setting attachment for import: " + msg, processId));

                // When the corrected path does not exist, the stored file is moved there and
                // Media[0] is updated. If the corrected path already exists, nothing is moved. If
                // the old file is missing, only the message is logged and Media keeps its old
                // name.
                attachmentPath = doc.StoredFullName;

                //Replace correct extension in case the file extension makes this attachment invalid
                if (!File.Exists(ws.ContentSettings.ReplaceExtension(attachmentPath)))
                {
                    var oldPath = attachmentPath;
                    attachmentPath = ws.ContentSettings.ReplaceExtension(attachmentPath);
                    progress.Report(new ProgressMessage("Changing '" + msg + "' extension to '" + Path.GetExtension(attachmentPath) + "'", processId));

                    if (File.Exists(oldPath))
                    {
                        File.Move(oldPath, attachmentPath);
                        doc.Media[0].FileName = attachmentPath;
                    }
                }
            }
            else
            {
                // Unsupported attachment
                switch (ws.ContentSettings.UnsupportedContentLogic)
                {
                    case UnsupportedContentLogics.Ignore:
                        //ignore unsupported attachment
                        progress.Report(new ProgressMessage("\t\tIgnoring attachment: " + msg, processId));
                        var exprocess = docProcess.EntityProcess;
                        // The separator is added only when a note already exists: "" becomes
                        // "Attachment ignored: x", and "A" becomes "A | Attachment ignored: x".
                        exprocess.ProcessNote += (String.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + "Attachment ignored: " + msg;
                        return false;
                    case UnsupportedContentLogics.Import:
                        //import unsupported attachment
                        progress.Report(new ProgressMessage("Setting attachment for import (Unsupported type): " + msg, processId));
                        var process = docProcess.EntityProcess;
                        process.ProcessNote += (String.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + "Unsupported attachment imported: " + msg;
                        break;
                    case UnsupportedContentLogics.Error:
                        //throw error
                        throw new CECommon.Exceptions.UnsupportedTypeException("Unsupported attachment type " + msg);
                }
            }

            return true;
        }

        protected void SaveBaseObject(object a, string fileName)
        {
            // An Aspose attachment is saved through its own Save. Anything else is treated as a
            // FileInfo: a different type becomes null and throws, and CopyTo throws if fileName
            // already exists.
            if (a is Aspose.Email.AttachmentBase aa)
                aa.Save(fileName);
            else
                (a as System.IO.FileInfo).CopyTo(fileName);
        }

        /// <summary>
        /// Three error notifications are checked independently, in this order: forward, reply to
        /// originator, other. Each is sent only when its activity exists and is enabled. An
        /// exception from one stops the ones after it, since nothing here catches.
        /// </summary>
        protected void SendNotificationMailsError(BaseDocumentProcess docProcess)
        {
            var activity = docProcess.SelectedWorkflow.GetActivityByType<EmailNotificationSettingsErrorForward>();
            if (activity != null && activity.Enabled)
            {
                var notifierFw = new MailNotifierFw(progress, docProcess.EntityProcess.Id, Ct) { FieldPop = BaseFieldPop };
                notifierFw.SendNotificationMailForward(docProcess, activity, true);
            }

            var activity2 = docProcess.SelectedWorkflow.GetActivityByType<EmailNotificationSettingsErrorOriginator>();
            if (activity2 != null && activity2.Enabled)
            {
                var notifierReply = new MailNotifierReply(progress, docProcess.EntityProcess.Id, Ct) { FieldPop = BaseFieldPop };
                // The reply is generated first and then loaded from CurrentReplyMessagePath, so
                // generating it must leave a readable message file at that path.
                notifierReply.GenerateReplyMessage(docProcess, docProcess.SelectedWorkflow.GetActivityByType<EmailNotificationSettingsErrorOriginator>(), true);
                notifierReply.SendNotificationMailReply(docProcess, activity2, true, Aspose.Email.MailMessage.Load(docProcess.CurrentReplyMessagePath));
            }

            var activityOther = docProcess.SelectedWorkflow.GetActivityByType<EmailNotificationSettingsErrorOther>();
            if (activityOther != null && activityOther.Enabled)
            {
                var notifierOther = new MailNotifierOther(progress, docProcess.EntityProcess.Id, Ct) { FieldPop = BaseFieldPop };
                notifierOther.SendNotificationMailOther(docProcess, activityOther, true);
            }
        }

        protected string CreateLogMessage(LogMessages type, IImportInfo importInfo, ActivityContainer cont)
        {
            string msg = "";
            // importInfo must be an ImportInfo; any other implementation becomes null through "as"
            // and throws here.
            var messageType = (importInfo as ImportInfo).ObjectType;
            if (messageType == ImportObjectTypes.Email || messageType == ImportObjectTypes.EntityEmail)
            {
                var id = importInfo.MessageID?.Split('@')[0];
                switch (type)
                {
                    // The text is chosen per rule outcome; a LogMessages value that is not listed
                    // returns "". cont is only read by the rule cases, so it can be null for
                    // NoRuleIgnored.
                    case LogMessages.RuleDelete:
                        msg = $"Message '{id}' is matched to container '{cont.Name}' ({cont.Id}) and is set for deletion without import";
                        break;
                    case LogMessages.RuleIgnore:
                        msg = $"Message '{id}' is matched to container '{cont.Name}' ({cont.Id}) and will be ignored";
                        break;
                    case LogMessages.RuleImport:
                        msg = $"Message '{id}' is matched to container '{cont.Name}' ({cont.Id}) and will be processed.";
                        break;
                    case LogMessages.RuleFinalize:
                        msg = $"Message '{id}' is matched to container '{cont.Name}' ({cont.Id}) and will be finalized only.";
                        break;
                    case LogMessages.NoRuleIgnored:
                        msg = "Message '" + id + "' does not match any containers and will be ignored";
                        break;
                }
            }
            else
            {
                // Without IsStoreInfoAttachments only the extension is logged, so "contract.pdf"
                // appears as ".pdf".
                string fileName = BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments ?
                    (importInfo as ImportInfo).FileName : Path.GetExtension((importInfo as ImportInfo).FileName);
                switch (type)
                {
                    case LogMessages.RuleDelete:
                        msg = $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and is set for deletion without import";
                        break;
                    case LogMessages.RuleIgnore:
                        msg = $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be ignored";
                        break;
                    case LogMessages.RuleImport:
                        msg = $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be processed";
                        break;
                    case LogMessages.RuleFinalize:
                        msg = $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be finalized only";
                        break;
                    case LogMessages.NoRuleIgnored:
                        msg = "File '" + fileName + "' does not match any containers and will be ignored";
                        break;
                }
            }

            return msg;
        }

        public void ArchiveMessageReplyError(BaseDocumentProcess docProcess)
        {
        }

        /// <summary>
        /// Hook for derived connectors; the default adds nothing.
        /// </summary>
        protected virtual void ExtendImportInfo(ImportInfo info) { }

        /// <summary>
        /// Writes the mail's attachments, then its linked resources, then each alternate view's
        /// linked resources, into AttachmentWorkingFolder. All three passes share fileCounter, so
        /// files get unique numeric names such as 1.pdf and 2.png. The counter also advances for
        /// skipped items, so gaps in the numbering are possible.
        /// </summary>
        protected void StoreAttachments(Aspose.Email.MailMessage msg, ImportInfo mo, BaseDocumentProcess docProcess, MailAttachmentTypes attachmentType)
        {
            int fileCounter = 0;
            string ext = "";
            foreach (Aspose.Email.Attachment att in msg.Attachments)
            {
                // Every attachment name is recorded, including embedded mails that are not saved.
                mo.RootAttachmentNames.Add(att.Name);
                fileCounter += 1;
                ext = Path.GetExtension(removeInvalidPathChars(att.Name));

                //emb mails will not be saved as attachments since they are unsupported and useless
                if (!att.ContentType.MediaType.Equals("message/rfc822") && !ext.ToLower().Equals(".msg") && !ext.ToLower().Equals(".eml"))
                {
                    // The saved file is named from the counter and the cleaned extension, not from
                    // the original name; the original name is kept as the child document's name.
                    string path = Path.Combine(docProcess.AttachmentWorkingFolder, ((fileCounter).ToString()) + ext);
                    att.Save(path);
                    string name = att.Name;

                    //guessing the file extension if missing
                    if (string.IsNullOrWhiteSpace(ext) || ext.Length > 5)
                    {
                        //it is necessary to save the file first and then do the identification by content

                        ext = new FileConverter(progress, docProcess.EntityProcess.Id, ct).IdentifyUnknownFileType(path);
                        progress.Report(new ProgressMessage("Attachment '" + name + "' has no extension and was identified as '" + ext + "'"));
                        File.Move(path, Path.ChangeExtension(path, ext));
                        name = att.Name + ext;
                        path = Path.ChangeExtension(path, ext);
                    }

                    // The file is saved whatever the filter says, but it becomes a child document
                    // only for All or Normal.
                    if (attachmentType == MailAttachmentTypes.All || attachmentType == MailAttachmentTypes.Normal)
                    {
                        mo.Children.Add(new WorkflowDocument(name, path, MailAttachmentTypes.Normal));
                    }
                }
            }

            //try to save LinkedResource
            foreach (Aspose.Email.LinkedResource resource in msg.LinkedResources)
            {
                fileCounter += 1;
                string name = null;
                // The name comes from the content type; otherwise it is the ContentId part before
                // '@', so "img01@abc" gives "img01". With neither, the resource is skipped after
                // the counter has already advanced.
                if (!string.IsNullOrWhiteSpace(resource.ContentType.Name))
                {
                    name = removeInvalidPathChars(resource.ContentType.Name);
                }
                else if (resource.ContentId.Contains("@"))
                {
                    name = removeInvalidPathChars(resource.ContentId.Substring(0, resource.ContentId.IndexOf("@")));
                }
                else
                {
                    progress.Report(new ProgressMessage("Inline attachment has no filename and will be ignored. ContentID: " + resource.ContentId));
                    continue;
                }

                ext = Path.GetExtension(removeInvalidPathChars(name));
                string path = Path.Combine(docProcess.AttachmentWorkingFolder, ((fileCounter).ToString()) + ext);
                resource.Save(path);

                //guessing the file extension if missing
                if (string.IsNullOrEmpty(ext) || ext.Length > 5)
                {
                    // Embedded-message resources keep their extensionless path and are not
                    // identified.
                    if (!resource.ContentType.MediaType.Equals("message/rfc822"))
                    {
                        ext = new FileConverter(progress, docProcess.EntityProcess.Id, ct).IdentifyUnknownFileType(path);
                        progress.Report(new ProgressMessage("Inline attachment " + name + " has no extension and was identified as '" + ext + "'"));
                        name += ext;
                        File.Move(path, Path.ChangeExtension(path, ext));
                        path = Path.ChangeExtension(path, ext);
                    }
                }

                // PDFs are added whatever the filter says and are labelled Normal. Other resources
                // are labelled Inline and added only for All or Inline.
                if (attachmentType == MailAttachmentTypes.All
                    || attachmentType == MailAttachmentTypes.Inline
                    || Path.GetExtension(path).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    mo.Children.Add(new WorkflowDocument(name, path,
                        Path.GetExtension(path).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) ?
                            MailAttachmentTypes.Normal : MailAttachmentTypes.Inline));
                }
            }

            // Alternate-view resources go through the same naming, saving, identification and
            // filtering as above, and continue the same counter.
            foreach (Aspose.Email.AlternateView view in msg.AlternateViews)
            {
                foreach (var resource in view.LinkedResources)
                {
                    fileCounter += 1;
                    string name = null;

                    if (!string.IsNullOrWhiteSpace(resource.ContentType.Name))
                    {
                        name = removeInvalidPathChars(resource.ContentType.Name);
                    }
                    else if (resource.ContentId.Contains("@"))
                    {
                        name = removeInvalidPathChars(resource.ContentId.Substring(0, resource.ContentId.IndexOf("@")));
                    }
                    else
                    {
                        progress.Report(new ProgressMessage("Inline attachment has no filename and will be ignored. ContentID: " + resource.ContentId));
                        continue;
                    }


                    ext = Path.GetExtension(removeInvalidPathChars(name));
                    string path = Path.Combine(docProcess.AttachmentWorkingFolder, ((fileCounter).ToString()) + ext);
                    resource.Save(path);

                    //guessing the file extension if missing
                    if (string.IsNullOrEmpty(ext) || ext.Length > 5)
                    {
                        if (!resource.ContentType.MediaType.Equals("message/rfc822"))
                        {
                            ext = new FileConverter(progress, docProcess.EntityProcess.Id, ct).IdentifyUnknownFileType(path);
                            progress.Report(new ProgressMessage("Inline attachment " + name + " has no extension and was identified as '" + ext + "'"));
                            name += ext;
                            File.Move(path, Path.ChangeExtension(path, ext));
                            path = Path.ChangeExtension(path, ext);
                        }
                    }

                    if (attachmentType == MailAttachmentTypes.All
                        || attachmentType == MailAttachmentTypes.Inline
                        || Path.GetExtension(path).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        mo.Children.Add(new WorkflowDocument(name, path,
                            Path.GetExtension(path).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) ?
                                MailAttachmentTypes.Normal : MailAttachmentTypes.Inline));
                    }
                }
            }
        }
    }

    #endregion
}
