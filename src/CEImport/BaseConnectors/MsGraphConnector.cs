/*
 * Imports mail from a mailbox over MS Graph: Import builds a client, reads the root and inbox ids,
 * lists messages from the configured folders or the inbox, drops duplicates and already processed
 * ones, then downloads each message and either matches it to a workflow at once or stores it as
 * pending. ProcessRuleMatchingMail and FinalizeProcess reuse the shared _client, which
 * EnsureClient rebuilds when it is null, to match workflows and then mark, delete or move the
 * message. Graph calls go through wrappers that make up to three attempts and rebuild the client
 * between them. Folder paths resolve one segment at a time against a child-folder cache that
 * Disconnect empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Azure.Core;
using Azure.Identity;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Exceptions;
using CEImport.Settings;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Mail connector that imports messages through MS Graph.
    /// </summary>
    public class MsGraphConnector : BaseMailConnector
    {
        private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// Optional replacement for client construction, set only by the internal constructor; when
        /// present, InitializeClient returns its result for the user index, account and
        /// cancellation flag and builds no credential.
        /// </summary>
        private readonly Func<int, BaseAccountSettings, bool, IMsGraphMailClient> _clientFactory;
        /// <summary>
        /// Waits between retry attempts; the public constructor sets it to MailRetryPolicy.Delay,
        /// and DelayRetry calls it with the connector's cancellation token.
        /// </summary>
        private readonly Action<TimeSpan, CancellationToken> _delay;
        /// <summary>
        /// Maps a folder id to its slash-joined display path for nested folders that messages were
        /// imported from. Import fills it and clears it at the start, and RemoveEmptyParentFolders
        /// reads it to delete folders left empty.
        /// </summary>
        private readonly Dictionary<string, string> _removableMailfolderIdList = new();
        /// <summary>
        /// Child folder lists keyed by parent folder id, compared ignoring case, so GetFolderId
        /// lists each parent at most once per connection. Import, Disconnect and folder deletion
        /// empty it; creating a folder evicts only its parent's entry, so the next lookup sees the
        /// new child.
        /// </summary>
        private readonly Dictionary<string, List<GraphMailFolderInfo>> _folderChildrenCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Client shared by every Graph call in this class. Disconnect disposes it and sets it to
        /// null, the retry wrappers replace it after each failure, and EnsureClient builds one when
        /// matching or finalization finds none.
        /// </summary>
        private IMsGraphMailClient _client;

        /// <summary>
        /// Picks the completion settings that decide read marking after errors: first the selected
        /// workflow's active settings, then the document process's account container, then the
        /// passed account's container. A null docProcess is allowed and falls through to the
        /// account; a container value counts only if it is a CompletionSettings.
        /// </summary>
        private static CompletionSettings GetActiveCompletionSettings(BaseDocumentProcess docProcess, BaseAccountSettings accountSettings = null)
        {
            return docProcess?.SelectedWorkflow?.ActiveCompletionSettings
                ?? docProcess?.AccountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings
                ?? accountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings;
        }

        /// <summary>
        /// Public path: with no client factory, InitializeClient builds real Azure.Identity
        /// credentials, and retries wait through MailRetryPolicy.Delay.
        /// </summary>
        public MsGraphConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct) : base(imp, isTest, progress, ct)
        {
            _delay = MailRetryPolicy.Delay;
        }

        /// <summary>
        /// Chains to the public constructor first, so _delay already holds the default and a null
        /// delay argument keeps it; a non-null factory replaces all credential and client
        /// construction.
        /// </summary>
        internal MsGraphConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct, Func<int, BaseAccountSettings, bool, IMsGraphMailClient> clientFactory, Action<TimeSpan, CancellationToken> delay = null) : this(imp, isTest, progress, ct)
        {
            _clientFactory = clientFactory;
            _delay = delay ?? _delay;
        }

        private void DelayRetry(TimeSpan delay)
        {
            _delay(delay, Ct);
        }

        /// <summary>
        /// Runs one polling pass for one user of the account. The order matters: connect, read the
        /// mailbox ids, verify folders in test mode, list and filter messages, then loop up to
        /// maxImports. Every exit from the try, including early returns and handled errors, reaches
        /// the finally that calls FinalizeAccountProcess outside test mode.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void Import(BaseAccountSettings account, int userIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
        {
            // Per-run state starts empty, so folder ids recorded or cached by an earlier call on
            // this instance are not reused.
            _removableMailfolderIdList.Clear();
            _folderChildrenCache.Clear();
            Progress.Report(new ProgressMessage($"***** Connecting to mailbox: {account.MailAccountUsers[userIndex].MailboxFilled} *****"));
            // Reports the login method. An unhandled auth type throws here, before the outer try,
            // so that exception leaves Import without the handlers or the finally below.
            ReportMsGraphAuthentication(account, userIndex);
            try
            {
                try
                {
                    // Cancellation during client creation disposes any client and rethrows to the
                    // outer handler, which reports the cancellation. Any other failure is rethrown
                    // with only its message kept.
                    _client = InitializeClient(userIndex, account);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
                }

                // A stop requested after connecting ends the pass before anything is listed; the
                // finally still finalizes the account.
                if (Ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
                    return;
                }

                GraphMailboxInfo mailboxInfo = null;
                try
                {
                    // Outside test mode a failure here is reported and the pass ends. In test mode
                    // it is rethrown, so the outer catch records a Failed result on the user.
                    mailboxInfo = GetMailboxInfo(userIndex, account, true);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (IsTest) throw;
                    Progress.Report(new ProgressMessage($"Error loading mailbox info: {ex.Message}", ex, false));
                    return;
                }

                // Test mode also returns the folder tree as a progress object and checks every
                // distinct folder that rules refer to. Each missing folder reports every rule that
                // uses it. Only after all folders are checked is the first failure rethrown, with
                // its original stack trace, so the test names every missing folder before it
                // fails.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage("Loading mail folders list"));
                    var folders = PopulateFoldersList(userIndex, account, mailboxInfo);
                    Progress.Report(new ProgressMessage { Object = folders });
                    var ruleFolders = account.GetStoredMailFolders(account, true);
                    Exception ruleFolderMissingException = null;
                    // Keyed by folder path with the rule name as value; used only to name the
                    // rules behind a missing folder.
                    var rulesByMissingFolder = account.GetStoredMailFolders(account, false);
                    foreach (var ruleFolder in ruleFolders.Select(p => p.Key).Distinct())
                    {
                        Progress.Report(new ProgressMessage($"Checking rule folder {ruleFolder}"));
                        try
                        {
                            // The default folder marker stands for the inbox, whose id is already
                            // known, so it is not resolved by path.
                            if (ruleFolder.Equals(MailFolder.DefaultFolder))
                                continue;
                            // Resolving without creation throws for a missing folder, and the
                            // catch turns that into per-rule reports.
                            GetFolderId(ruleFolder, mailboxInfo.RootId, account.MailFolderAliases, out var displayPath, false);
                        }
                        catch (Exception ex)
                        {
                            ruleFolderMissingException ??= ex;
                            foreach (var rule in rulesByMissingFolder.Where(p => p.Key.Equals(ruleFolder)))
                            {
                                Progress.Report(new ProgressMessage($@"Rule folder '{rule.Key}' does not exist. Rule '{rule.Value}'"));
                            }
                        }
                    }
                    if (ruleFolderMissingException != null)
                        ExceptionDispatchInfo.Capture(ruleFolderMissingException).Throw();
                }

                Ct.ThrowIfCancellationRequested();
                Progress.Report(new ProgressMessage("Retrieving mails..."));
                var msgInfoList = new List<MsGraphMessageInfoExt>();
                // One query carries the date window and the unread-only flag for every folder
                // listed in this pass.
                var query = new MsGraphMailQuery(account.MaxDateReceived, account.MaxDateReceivedTo, account.ImportUnreadOnly);
                // Holds the folder ids already listed. Two configured paths that resolve to the
                // same folder, such as a name and its alias, are listed only once.
                var processedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // With no configured folders only the inbox is read, labelled Inbox, and its
                // subfolders are included when ImportRecursive is set.
                if (!account.MailFolders.Any())
                {
                    msgInfoList = ListMessages(userIndex, account, mailboxInfo.InboxId, "Inbox", query, account.ImportRecursive);
                }
                else
                {
                    foreach (var folderPath in account.MailFolders)
                    {
                        Progress.Report(new ProgressMessage($"Checking folder {folderPath}"));
                        string folderId;
                        string displayPath;
                        // The default folder marker lists the inbox under the label Default
                        // instead of resolving a path.
                        if (folderPath.Equals(MailFolder.DefaultFolder))
                        {
                            folderId = mailboxInfo.InboxId;
                            displayPath = "Default";
                        }
                        else
                        {
                            // Configured paths are resolved without creating folders, so a missing
                            // one throws and ends the pass through the outer catch.
                            folderId = GetFolderId(folderPath, mailboxInfo.RootId, account.MailFolderAliases, out displayPath, false);
                        }

                        if (!processedFolders.Add(folderId))
                            continue;

                        msgInfoList.AddRange(ListMessages(userIndex, account, folderId, displayPath, query, account.ImportRecursive));
                    }
                }

                // Keeps the first entry for each Graph id. A message can appear twice when a
                // recursively listed folder also contains a separately configured child, or when a
                // listing was retried; the first occurrence, and its folder label, is kept.
                msgInfoList = msgInfoList
                    .GroupBy(p => p.Info.Id)
                    .Select(p => p.First())
                    .ToList();

                // Drops messages whose Internet message ids FilterObjectsList returns for the
                // database settings, so only the remaining ones count toward the cap.
                if (account.IgnorePreviouslyProcessed)
                {
                    var handler = new ReportDataHandler(null, Progress, Ct);
                    var ignoreIds = handler.FilterObjectsList(msgInfoList.Select(p => p.Info.MessageId).ToList(), BaseImporter.BaseSettings.DataBaseSettings);
                    msgInfoList = msgInfoList.Where(p => !ignoreIds.Contains(p.Info.MessageId)).ToList();
                }
                // The count is reported before the cap applies. A positive MaxImportsPerPolling
                // caps it: 50 listed with a cap of 20 gives 20, while a cap of 0 or less leaves
                // all 50.
                var maxImports = msgInfoList.Count;
                Progress.Report(new ProgressMessage($"Mail count: {maxImports}"));
                if (account.MaxImportsPerPolling > 0)
                    maxImports = Math.Min(maxImports, account.MaxImportsPerPolling);

                // The user is marked Success once listing works, before any message is handled. In
                // test mode a later per-message failure overwrites it with a Failed text.
                account.MailAccountUsers[userIndex].TestResult = @"Success";
                Progress.Report(new ProgressMessage {Object = account.MailAccountUsers[userIndex]});

                if (maxImports <= 0)
                    return;

                Progress.Report(new ProgressMessage($@"Checking first {maxImports} messages..."));

                // The bound is read again on each pass, so raising maxImports inside the loop
                // extends it.
                for (var i = 0; i <= maxImports - 1; i++)
                {
                    // Outside test mode, a failed memory check or a stop request ends the pass. An
                    // exhausted license volume throws OutOfVolumeException; that line is outside
                    // the per-message try, so the outer catch handles it and the loop ends.
                    if (!IsTest)
                    {
                        if (!BaseImporter.CheckMemoryValid())
                            return;
                    }

                    if (Ct.IsCancellationRequested)
                    {
                        Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Error));
                        return;
                    }

                    if (!IsTest)
                    {
                        if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                            throw new OutOfVolumeException();
                    }

                    var info = new ImportInfo(ImportObjectTypes.Mail);
                    BaseDocumentProcess docProcess = null;
                    try
                    {
                        var msgInfo = msgInfoList[i].Info;
                        var downloadStart = DateTime.Now;
                        var downloadEnd = DateTime.Now;
                        MailMessage mailMessage = null;
                        // Starts from listing data only. The full message is downloaded later, or
                        // in the block below when the id or sender is missing.
                        FillImportInfoFromMessage(info, msgInfo, account, userIndex, msgInfoList[i]);

                        // The listing can come back without Internet-Message-Id or sender, and
                        // both are needed to log the initial object, so the full message is
                        // downloaded early; later branches reuse mailMessage instead of downloading it
                        // again. A message no longer there is skipped.
                        if (string.IsNullOrEmpty(info.MessageID) || string.IsNullOrEmpty(info.From))
                        {
                            Progress.Report(new ProgressMessage("MessageID is empty, Downloading message " + (i + 1), 0, ProgressTypes.Error));
                            mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                            if (mailMessage == null)
                            {
                                Progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Light));
                                continue;
                            }
                            info.From = mailMessage.From?.ToString() ?? "";
                            info.MessageID = mailMessage.MessageId;
                        }

                        if (!IsTest)
                        {
                            // LogInitialObject registers the message. A false result means another
                            // process already holds it, so the message is skipped without
                            // downloading it.
                            var initResult = new ReportDataHandler(null, Progress, Ct).LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, info);
                            if (!initResult.Result)
                            {
                                Progress.Report(new ProgressMessage($@"=== Parsing message {i + 1} of {maxImports} ===", 0, ProgressTypes.Light));
                                Progress.Report(new ProgressMessage(@"MailFolder: " + info.ParentMailFolder, 0, ProgressTypes.Light));
                                Progress.Report(new ProgressMessage(@"[*] Subject: " + info.Subject, 0, ProgressTypes.Light));
                                Progress.Report(new ProgressMessage(@"[*] From: " + info.From, 0, ProgressTypes.Light));
                                Progress.Report(new ProgressMessage($"Message is already in progress with ID {initResult.ProcessId} and will be ignored", 0, ProgressTypes.Light));
                                // A skipped message does not use up a slot. With 100 listed and a
                                // cap of 20, a skip at i = 3 raises the bound to 21, so 20
                                // messages can still be attempted; the bound never passes the list
                                // count.
                                maxImports = Math.Min(msgInfoList.Count, maxImports + 1);
                                continue;
                            }
                        }

                        Progress.Report(new ProgressMessage($@"=== Parsing message {i + 1} of {maxImports} ===", 0, ProgressTypes.Light));
                        Progress.Report(new ProgressMessage(@"MailFolder: " + info.ParentMailFolder, 0));
                        // Only folders below the top level, whose label contains a slash, are
                        // remembered for empty-folder cleanup, each folder id once. Top-level
                        // configured folders are never offered to RemoveEmptyParentFolders.
                        if (!_removableMailfolderIdList.ContainsKey(msgInfoList[i].MailFolderId))
                        {
                            if (msgInfoList[i].MailFolder.Contains(@"/"))
                                _removableMailfolderIdList.Add(msgInfoList[i].MailFolderId, msgInfoList[i].MailFolder);
                        }

                        if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoSubject)
                            Progress.Report(new ProgressMessage(@"[*] Subject: " + info.Subject, 0));

                        // Test mode builds a process without database settings. With rule matching
                        // it downloads the message, stores attachments in a test working folder
                        // named by timestamp and index, runs matching, and then deletes the temp
                        // folder. Without rule matching only the listing data is reported.
                        if (IsTest)
                        {
                            docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex]) { AccountSettings = account };
                            if (includeRuleMatching)
                            {
                                Progress.Report(new ProgressMessage("Downloading message " + (i + 1), 0, ProgressTypes.Error));
                                mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                                if (mailMessage == null)
                                {
                                    Progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Light));
                                    continue;
                                }
                                info.From = mailMessage.From?.ToString() ?? "";
                                Progress.Report(new ProgressMessage(@"[*] From: " + info.From, 0));
                                docProcess.CurrentMessage = mailMessage;
                                docProcess.UniqueUri = msgInfo.Id; 
                                docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString(@"yyyyMMddHHmmss"), i.ToString());
                                StoreAttachments(mailMessage, info, docProcess, account.AttachmentType);
                                info.Body = mailMessage.Body;
                                info.BodyHtml = mailMessage.HtmlBody;
                                info.Subject = mailMessage.Subject ?? "";
                                info.Priority = mailMessage.Priority;
                                info.CurrentMailMessage = mailMessage;
                                Progress.Report(new ProgressMessage(@"Performing rule matching..."));
                                var (statsRuleSteps, containerSettings) = docProcess.GetDocProcessExecutionBlock(info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                                // The message is detached from the info object right after
                                // matching, as ProcessRuleMatchingMail also does, before the info
                                // is sent as a progress object.
                                info.CurrentMailMessage = null;
                                Progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));
                                info.MatchedRules = statsRuleSteps;
                                info.MatchedContainer = containerSettings;
                                Progress.Report(new ProgressMessage(@"Message matched to: " + string.Join(@"; ", info.MatchedContainer?.Name)));
                                // Removes the account temp folder and everything in it, including
                                // the attachments stored above.
                                Directory.Delete(docProcess.AccountTempFolder, true);
                            }

                            Progress.Report(new ProgressMessage { Object = info });
                        }
                        else
                        {
                            // Production path: both start times are stamped now. A message already
                            // downloaded above for missing ids is reused rather than fetched
                            // again. FetchMessage returns null when Graph reports the item gone,
                            // and that message is skipped.
                            docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings) { AccountSettings = account, StartDownloadTime = DateTime.Now, StartProcessTime = DateTime.Now };
                            try
                            {
                                if (mailMessage == null)
                                {
                                    mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                                }

                                if (mailMessage == null)
                                {
                                    Progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Light));
                                    continue;
                                }

                                info.From = mailMessage.From?.ToString() ?? "";
                                info.Subject = mailMessage.Subject ?? "";
                                info.CurrentMailMessage = mailMessage;
                                if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoFrom)
                                    Progress.Report(new ProgressMessage($"From: {info.From}", 0));
                                if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                                    throw new OutOfVolumeException();
                                // downloadEnd is set only when every step above succeeded; it
                                // later becomes EndDownloadTime.
                                downloadEnd = DateTime.Now;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // A download failure is logged as an initial process with
                                // MessageDownloadError and both start times reset to the moment
                                // before the download. An alert mail is sent if the settings ask
                                // for one, and the loop continues with the next message instead of
                                // ending the pass.
                                docProcess.InitProcessNote = $"Error downloading message: {msgInfo.Id} - Error: {ex.Message}{Environment.NewLine}{ex.StackTrace}";
                                Progress.Report(new ProgressMessage(docProcess.InitProcessNote, 0));
                                if (!IsTest)
                                {
                                    docProcess.StartProcessTime = downloadStart;
                                    docProcess.StartDownloadTime = downloadStart;
                                    docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception($"Error downloading email with index{i} Error: {ex.Message}{Environment.NewLine}{ex.StackTrace}")));
                                    docProcess.AccountSettings = account;
                                    docProcess.InitProcessAction = InitProcessActions.MessageDownloadError;
                                    ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings.DataBaseSettings, info, docProcess, false);
                                    if (CEBaseSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                        BaseImporter.SendGlobalErrorMailOther(null, docProcess, account);
                                }
                                continue;
                            }

                            docProcess.CurrentMessage = mailMessage;
                            docProcess.UniqueUri = msgInfo.Id; 
                            // The working folder sits under the temp folder and is named from the
                            // account name without spaces and the message index; StoreAttachments
                            // writes the attachments into it.
                            docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(@" ", @""), i.ToString());
                            StoreAttachments(mailMessage, info, docProcess, account.AttachmentType);
                            info.Priority = mailMessage.Priority;
                            info.Body = mailMessage.Body;
                            info.BodyHtml = mailMessage.HtmlBody;
                            info.Subject = mailMessage.Subject ?? "";
                            docProcess.SrcMailFolder = info.ParentMailFolder;
                            docProcess.Info = info;
                            docProcess.EndDownloadTime = downloadEnd;
                            docProcess.ProcessTagDescription = $"[FROM] {docProcess.Info.From} - [SUBJECT] {docProcess.Info.Subject}";

                            // When pending rule matching is processed at once, matching runs now
                            // through ProcessRuleMatching with the callback below. Otherwise the
                            // process is stored as pending through StoreRuleMatchPending.
                            if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                            {
                                Progress.Report(new ProgressMessage(@"Performing rule matching..."));
                                // Callback for ProcessRuleMatching. Once a workflow is selected,
                                // it moves the message into the workflow's processing folder when
                                // one other than the default marker is set, then records the
                                // processed and error target folders. First throws if the workflow
                                // has no CompletionProcessedSettings activity.
                                void moveMessageToProcessing()
                                {
                                    var workflow = docProcess.SelectedWorkflow;
                                    if (workflow != null)
                                    {
                                        if (!string.IsNullOrWhiteSpace(workflow.MailFolderProcessingPath) && !workflow.MailFolderProcessingPath.Equals(MailFolder.DefaultFolder))
                                        {
                                            MoveMessageToProcessingFolder(userIndex, account, msgInfo, workflow.MailFolderProcessingPath, docProcess);
                                        }

                                        var processedSettings = (CompletionProcessedSettings)workflow.Activities.First(p => p.ActivitySettings is CompletionProcessedSettings).ActivitySettings;
                                        docProcess.MailFolderCollection = new List<string> { processedSettings.MailFolderTargetPath, workflow.CompletionErrorSettings.MailFolderTargetPath };
                                    }
                                }
                                // A false result ends the whole pass, not just this message; the
                                // finally still finalizes the account.
                                if (!ProcessRuleMatching(docProcess, false, moveMessageToProcessing)) return;
                            }
                            else
                            {
                                StoreRuleMatchPending(docProcess, this);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation and AggregateException go to the outer handlers, which
                        // report a cancelled run or rethrow.
                        if (ex is OperationCanceledException || ex is AggregateException)
                            throw;
                        if (IsTest)
                        {
                            account.MailAccountUsers[userIndex].TestResult = $"Failed: {ex.Message}";
                            Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                            Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                        }
                        else
                        {
                            // Memory failures are recognised only by their message text and
                            // counted on the importer.
                            if (ex.Message.Contains(@"Insufficient memory"))
                                BaseImporter.OutOfMemoryExceptionCounter++;
                            // A process set to RollbackProcess gets this exception recorded if it
                            // has none yet. When FinalizeRuleMatchingErrorOrProcess handles it,
                            // the generic error report, read marking and error mail below are
                            // skipped.
                            if (docProcess?.InitProcessAction == InitProcessActions.RollbackProcess)
                            {
                                if (!(docProcess.Exceptions?.Any() ?? false))
                                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex))
                                    continue;
                            }
                            Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex, null, false));

                            //Try setting message as READ if allowed by settings
                            try
                            {
                                // Marking as read is best effort and any failure is ignored, so
                                // the error mail below is still sent. It uses the listing id of
                                // the message and the settings that GetActiveCompletionSettings
                                // picks.
                                if (GetActiveCompletionSettings(docProcess, account)?.SetAsRead == true)
                                {
                                    Progress.Report(new ProgressMessage(@"Attempting to set message as read", 0));
                                    _client.SetReadFlag(msgInfoList[i].Info.Id, true, Ct);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            //send notification email
                            var tempDocProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings) {Info = info};
                            tempDocProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                            tempDocProcess.AccountSettings = account;
                            BaseImporter.SendGlobalErrorMailOther(ex, tempDocProcess, account);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from anywhere in the pass ends here as a report, not as an
                // exception. An AggregateException is handled the same way only when its inner
                // exception is a cancellation; otherwise it is rethrown.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (AggregateException ex)
            {
                if (!(ex.InnerException is OperationCanceledException))
                    throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (Exception ex)
            {
                // Any other failure ends the pass. Test mode records Failed on the user;
                // production reports the failure and sends a global error mail without message
                // details.
                if (IsTest)
                {
                    account.MailAccountUsers[userIndex].TestResult = $"Failed: {ex.Message}";
                    Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                }
                else
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex, null, false));
                    var tempDocProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings);
                    tempDocProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    tempDocProcess.AccountSettings = account;
                    BaseImporter.SendGlobalErrorMailOther(ex, tempDocProcess, account);
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, but not in test
                // mode.
                if (!IsTest) 
                    FinalizeAccountProcess();
            }
        }

        /// <summary>
        /// Matches a downloaded message to a workflow and processes it, returning true only when
        /// ProcessMessage completes. A matched workflow listed as unprocessable rolls the process
        /// back and returns false, so the message waits for the next polling. With handleErrors
        /// false every exception propagates. With it true, cancellation rolls back,
        /// OutOfVolumeException still propagates, and other errors are recorded and then either
        /// finalized or reported with an error mail.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors)
        {
            var account = docProcess.AccountSettings;
            try
            {
                // Builds a client only if none is held, and without a cancellation check.
                EnsureClient(docProcess, account);
                docProcess.StartRuleMatchTime = DateTime.Now;
                var (statsRuleSteps, containerSettings) = docProcess.GetDocProcessExecutionBlock(docProcess.Info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = statsRuleSteps;
                docProcess.Info.MatchedContainer = containerSettings;
                if (containerSettings != null && BaseImporter.UnprocessableWorkflowIds.Contains(containerSettings.Id))
                {
                    RollBackProcess(docProcess, false);
                    Progress.Report(new ProgressMessage(@"Workflow requires a component currently not reachable and will be ignored and reprocessed next polling", 0, ProgressTypes.Normal));
                    return false;
                }
                // Only a Workflow activity becomes SelectedWorkflow; any other container kind
                // leaves it unchanged.
                if ((containerSettings?.ActivitySettings as Workflow) is { } workflow)
                {
                    docProcess.SelectedWorkflow = workflow;
                }
                docProcess.SetDocProcessRules(account, statsRuleSteps, containerSettings);
                // ProcessMessage then works on a clone of the account settings rather than the
                // shared instance.
                docProcess.AccountSettings = docProcess.AccountSettings.Clone();
                docProcess.EndRuleMatchTime = DateTime.Now;
                ProcessMessage(docProcess, docProcess.Info);
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!handleErrors)
                    throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (AggregateException ex)
            {
                if (!handleErrors)
                    throw;
                if (!(ex.InnerException is OperationCanceledException))
                    throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (Exception ex)
            {
                if (!handleErrors)
                    throw;
                // License exhaustion is never absorbed here, even when handleErrors is true.
                if (ex is OutOfVolumeException)
                    throw;
                if (ex.Message.Contains(@"Insufficient memory"))
                    BaseImporter.OutOfMemoryExceptionCounter++;
                if (!(docProcess.Exceptions?.Any() ?? false))
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex))
                    return false;
                Progress.Report(new ProgressMessage(@"Error processing account '" + account.Name + @"'. Message: " + ex.Message, ex, null, false));

                //Try setting message as READ if allowed by settings
                try
                {
                    // Best-effort read marking using Info.UniqueUri; any failure is ignored so the
                    // error mail still goes out.
                    if (GetActiveCompletionSettings(docProcess, account)?.SetAsRead == true)
                    {
                        Progress.Report(new ProgressMessage(@"Attempting to set message as read", 0));
                        _client.SetReadFlag(docProcess.Info.UniqueUri, true, Ct);
                    }
                }
                catch (Exception) { }

                BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
            }
            return false;
        }

        /// <summary>
        /// Saves one message to fileName. With uniqueUri the message is fetched directly; otherwise
        /// it is searched by Internet message id in folderName, then recursively from the root.
        /// folderName is resolved before the uniqueUri shortcut, so it must exist even when
        /// uniqueUri is given.
        /// </summary>
        public override void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName)
        {
            try
            {
                Progress.Report(new ProgressMessage("Connecting to MS Graph"));
                _client = InitializeClient(userIndex, account);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
            }

            Progress.Report(new ProgressMessage("Searching message in folder: " + folderName));
            var mailboxInfo = GetMailboxInfo(userIndex, account, true);
            // Both the literal Default and the default folder marker, in any letter case, mean the
            // inbox.
            string folderId = string.Equals(folderName, "Default", StringComparison.OrdinalIgnoreCase) || string.Equals(folderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                ? mailboxInfo.InboxId
                : GetFolderId(folderName, mailboxInfo.RootId, account.MailFolderAliases, out _, false);
            MsGraphMessageInfo messageInfo = null;
            if (!string.IsNullOrWhiteSpace(uniqueUri))
            {
                Progress.Report(new ProgressMessage("Saving message"));
                SaveMessage(_client.FetchMessage(uniqueUri, Ct), fileName);
                return;
            }

            // An empty folder id skips the first search and goes straight to the mailbox-wide
            // search.
            if (!string.IsNullOrEmpty(folderId))
            {
                messageInfo = _client.ListMessages(folderId, new MsGraphMailQuery(messageId), false, Ct, 100).FirstOrDefault();
            }
            Ct.ThrowIfCancellationRequested();
            if (messageInfo == null)
            {
                Progress.Report(new ProgressMessage("Message not found... Searching all folders"));
                messageInfo = _client.ListMessages(mailboxInfo.RootId, new MsGraphMailQuery(messageId), true, Ct, 100).FirstOrDefault();
            }

            if (messageInfo != null)
            {
                Progress.Report(new ProgressMessage("Saving message"));
                SaveMessage(_client.FetchMessage(messageInfo.Id, Ct), fileName);
            }
            else
                throw new Exception("Message cannot be found");
        }

        /// <summary>
        /// Moves one message between folders for an external request and marks it unread before the
        /// move. Identical names, compared case-sensitively, return without connecting. Without
        /// uniqueUri the message is searched only in the source folder, and the client is disposed
        /// on every exit.
        /// </summary>
        public override void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName)
        {
            try
            {
                if (folderName.Equals(targetFolderName))
                    return;
                Ct.ThrowIfCancellationRequested();
                try
                {
                    Progress.Report(new ProgressMessage("Connecting to MS Graph"));
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
                }

                var mailboxInfo = GetMailboxInfo(userIndex, account, true);
                var sourceFolderId = string.Equals(folderName, "Default", StringComparison.OrdinalIgnoreCase) || string.Equals(folderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                    ? mailboxInfo.InboxId
                    : GetFolderId(folderName, mailboxInfo.RootId, account.MailFolderAliases, out _, false);
                var targetFolderId = string.Equals(targetFolderName, "Default", StringComparison.OrdinalIgnoreCase) || string.Equals(targetFolderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                    ? mailboxInfo.InboxId
                    : GetFolderId(targetFolderName, mailboxInfo.RootId, account.MailFolderAliases, out _, false);
                if (!string.IsNullOrWhiteSpace(uniqueUri))
                {
                    // With a known Graph id no search runs: the message is marked unread and moved
                    // directly.
                    _client.SetReadFlag(uniqueUri, false, Ct);
                    _client.MoveMessage(uniqueUri, targetFolderId, Ct);
                    return;
                }

                // Without a source folder id no search runs, and the not-found exception below
                // follows.
                MsGraphMessageInfo messageInfo = !string.IsNullOrEmpty(sourceFolderId) ? _client.ListMessages(sourceFolderId, new MsGraphMailQuery(messageId), false, Ct, 100).FirstOrDefault() : null;
                Ct.ThrowIfCancellationRequested();
                if (messageInfo != null)
                {
                    Progress.Report(new ProgressMessage("Moving message to folder: " + targetFolderName));
                    _client.SetReadFlag(messageInfo.Id, false, Ct);
                    if (targetFolderId != null)
                        _client.MoveMessage(messageInfo.Id, targetFolderId, Ct);
                }
                else
                    throw new Exception("Message cannot be found");
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Moves a message for a manual action and stores the id Graph returns as the new
        /// UniqueUri. A rolled-back process is moved back without touching the read flag.
        /// Otherwise, when setReadFlag is set, the message is marked read only if the active
        /// completion settings say SetAsRead, and marked unread if they do not.
        /// </summary>
        public override void MoveMessageManualAction(BaseDocumentProcess docProcess, BaseAccountSettings account, int userIndex, string messageUri, string folderName, string targetFolderName, int processId, bool ignoreNotFound, bool setReadFlag = true)
        {
            if (folderName?.Equals(targetFolderName) == true)
                return;
            try
            {
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
                }
                var mailboxInfo = GetMailboxInfo(userIndex, account, true);
                var targetFolderId = string.Equals(targetFolderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase) || string.Equals(targetFolderName, "Default", StringComparison.OrdinalIgnoreCase)
                    ? mailboxInfo.InboxId
                    : GetFolderId(targetFolderName, mailboxInfo.RootId, account.MailFolderAliases, out _, false);
                if (docProcess.EntityProcess.ProcessState != ProcessStates.RolledBack)
                {
                    Progress?.Report(new ProgressMessage("Moving message to folder: " + targetFolderName, processId));
                    if (setReadFlag)
                        _client.SetReadFlag(messageUri, GetActiveCompletionSettings(docProcess, account)?.SetAsRead == true, Ct);
                }
                else
                {
                    Progress?.Report(new ProgressMessage("Moving message to back to source folder folder: " + targetFolderName, processId));
                }
                docProcess.UniqueUri = _client.MoveMessage(messageUri, targetFolderId, Ct);
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            catch (Exception ex)
            {
                // Not-found is recognised by the ErrorItemNotFound text in the message; with
                // ignoreNotFound the action then ends quietly.
                if (ex.Message.Contains("ErrorItemNotFound") && ignoreNotFound)
                {
                    return;
                }
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Deletes a message for a manual action, always non-permanently, and disposes the client
        /// afterwards.
        /// </summary>
        public override void DeleteMessageManualAction(BaseDocumentProcess docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId)
        {
            try
            {
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
                }
                Progress?.Report(new ProgressMessage("Deleting message", processId));
                _client.DeleteMessage(messageUri, false, Ct);
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Applies the completion steps to a finished mail process; non-mail objects go to the
        /// base. On error, the workflow's active completion settings switch to its error settings
        /// before the plan is built. The steps run in order: read marking, deletion, move. On the
        /// error path, read and move failures are collected into hasError; on success a read
        /// failure propagates and a move failure becomes MoveObjectFailedException. Error
        /// notifications, stats logging and message folder deletion follow.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            if (
                docProcess.Info.ObjectType != ImportObjectTypes.Mail)
            {
                base.FinalizeProcess(docProcess, isError);
                return;
            }

            var resultPath = GenerateProcessResult(docProcess);
            FinalizeProcessLicense(docProcess, isError);
            var account = docProcess.AccountSettings;
            var workflow = docProcess.SelectedWorkflow;
            if (isError && workflow != null)
            {
                workflow.ActiveCompletionSettings = workflow.CompletionErrorSettings;
            }
            // The account user is matched by user name and filled mailbox; unlike EnsureClient,
            // there is no fallback to the mailbox alone.
            var userIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            var processId = docProcess.EntityProcess.Id;
            var hasError = false;

            // Without a workflow the account's container settings apply. If neither yields
            // CompletionSettings, all mailbox steps are skipped and only notification, logging and
            // cleanup run.
            if ((workflow != null ? workflow.ActiveCompletionSettings : account.SelectedExecutionContainer?.ActivitySettings) is CompletionSettings compSettings)
            {
                try
                {
                    EnsureClient(docProcess, account);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error creating MS Graph client, please make sure the mailbox can be reached. Message: {ex.Message}");
                }
                // The plan decides read marking, deletion and move from the settings and the error
                // state, with folder paths expanded for this process through
                // BaseFieldPop.ConvertPath.
                var finalizationPlan = MailFinalizationPlan.Create(compSettings, docProcess, isError, p => BaseFieldPop.ConvertPath(p, docProcess));

                if (!isError && finalizationPlan.ShouldSetRead)
                {
                    Progress.Report(new ProgressMessage("Marking message as read (Processed)", processId));
                    SetReadFlag(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                }

                if (isError && finalizationPlan.ShouldSetRead)
                {
                    try
                    {
                        Progress.Report(new ProgressMessage("Marking message as read (Error)", processId));
                        SetReadFlag(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        hasError = true;
                        docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception(@"Failed to set message as read (Error): " + ex.Message)));
                    }
                }

                // The plan decides whether the delete is permanent, overriding the finalize logic
                // in the settings; ObjectDeleted is set only after the delete succeeds.
                if (finalizationPlan.ShouldDelete)
                {
                    Progress.Report(new ProgressMessage("Deleting message", processId));
                    DeleteMessage(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id, compSettings, finalizationPlan.IsPermanentDelete);
                    docProcess.ObjectDeleted = true;

                }

                // Mailbox info is read without a cancellation check, and the target folder is
                // created when the plan allows it. The id Graph returns for the moved message
                // replaces UniqueUri, and the resolved display path becomes DestMailFolder.
                if (finalizationPlan.ShouldMove)
                {
                    var mailboxInfo = GetMailboxInfo(userIndex, account, false);
                    var folderPath = finalizationPlan.TargetFolderPath;
                    try
                    {
                        Progress.Report(new ProgressMessage(@"Moving message to " + finalizationPlan.TargetFolderKind + @" mail folder: " + folderPath, processId));
                        var folderId = GetFolderId(folderPath, mailboxInfo.RootId, account.MailFolderAliases, out var folderName, finalizationPlan.CreateTargetFolderIfMissing, processId);
                        docProcess.DestMailFolder = folderName;
                        docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, folderId, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (isError)
                        {
                            hasError = true;
                            docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception(@"Error moving message to error mailfolder '" + folderPath + @"'. Message: " + ex.Message)));
                        }
                        else
                        {
                            throw new MoveObjectFailedException(@"Error moving message to mailfolder '" + folderPath + @"'. Message: " + ex.Message);
                        }
                    }
                }
            }

            // Error notifications go out when the process failed or a collected step failed; a
            // failure while sending them is recorded instead of thrown.
            if (isError | hasError)
            {
                try
                {
                    SendNotificationMailsError(docProcess);
                }
                catch (Exception ex)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    hasError = true;
                }
            }

            LogFinalizeProcessStats(docProcess, resultPath);
            DeleteFinalizedMessageFolder(docProcess);
        }

        /// <summary>
        /// Overridable hook that logs the completed state and the result path of the process.
        /// </summary>
        protected virtual void LogFinalizeProcessStats(BaseDocumentProcess docProcess, string processResultPath)
        {
            ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings, "", ProcessStates.Completed, false, processResultPath);
        }

        /// <summary>
        /// Overridable hook that removes the process's message folder, passing the test and
        /// no-deletion flags.
        /// </summary>
        protected virtual void DeleteFinalizedMessageFolder(BaseDocumentProcess docProcess)
        {
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Only reports which login method is used. An auth type outside the three handled ones
        /// throws, as it also does in InitializeClient.
        /// </summary>
        private void ReportMsGraphAuthentication(BaseAccountSettings account, int userIndex)
        {
            switch (account.MsGraphAuthType)
            {
                case MsGraphAuthTypes.ClientCredentials:
                    Progress.Report(new ProgressMessage(@"Logging into mailbox: " + account.MailAccountUsers[userIndex].MailboxFilled + @" using MS Graph client credentials"));
                    break;
                case MsGraphAuthTypes.ResourceOwnerPasswordCredentials:
                    Progress.Report(new ProgressMessage(@"Logging in with username: " + account.MailAccountUsers[userIndex].UserName + @" using MS Graph ROPC"));
                    break;
                case MsGraphAuthTypes.DeviceCode:
                    Progress.Report(new ProgressMessage(@"Logging into mailbox: " + account.MailAccountUsers[userIndex].MailboxFilled + @" using MS Graph device code"));
                    break;
                default:
                    throw new Exception(@"Unhandled MsGraphAuthType: " + account.MsGraphAuthType.ToString());
            }
        }

        /// <summary>
        /// Builds a client for one account user. allowCancellation false skips the token check;
        /// finalization paths pass it, so completion steps can reconnect after a stop was
        /// requested. Client credentials ask for the resource's default scope, which grants the
        /// application's configured permissions. The delegated flows request mail read-write,
        /// shared mail read-write and offline_access for refresh tokens.
        /// </summary>
        private IMsGraphMailClient InitializeClient(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            if (allowCancellation)
                Ct.ThrowIfCancellationRequested();

            if (_clientFactory != null)
            {
                return _clientFactory(userIndex, account, allowCancellation);
            }

            var user = account.MailAccountUsers[userIndex];
            var mailbox = ResolveMailbox(account, user);
            var scopes = account.MsGraphAuthType == MsGraphAuthTypes.ClientCredentials
                ? new[] { "https://graph.microsoft.com/.default" }
                : new[] { "Mail.ReadWrite", "Mail.ReadWrite.Shared", "offline_access" };

            // Tenant and client ids are trimmed of whitespace, while the secret and password are
            // passed as stored. All three credential kinds use the persisted token cache named for
            // this account.
            TokenCredential credential;
            switch (account.MsGraphAuthType)
            {
                case MsGraphAuthTypes.ClientCredentials:
                    credential = new ClientSecretCredential(account.MsGraphTenantId?.Trim(), account.MsGraphClientId?.Trim(), account.MsGraphClientSecret, new ClientSecretCredentialOptions { TokenCachePersistenceOptions = CreateTokenCacheOptions(account) });
                    break;
                case MsGraphAuthTypes.ResourceOwnerPasswordCredentials:
                    credential = new UsernamePasswordCredential(user.UserName, user.PassWord, account.MsGraphTenantId?.Trim(), account.MsGraphClientId?.Trim(), new UsernamePasswordCredentialOptions { TokenCachePersistenceOptions = CreateTokenCacheOptions(account) });
                    break;
                case MsGraphAuthTypes.DeviceCode:
                    credential = CreateDeviceCodeCredential(account, scopes);
                    break;
                default:
                    throw new Exception(@"Unhandled MsGraphAuthType: " + account.MsGraphAuthType.ToString());
            }

            return new MsGraphMailClient(credential, scopes, mailbox, GraphBaseUrl, account.MsGraphAuthType);
        }

        /// <summary>
        /// Device code sign-in needs a person to enter a code, so it runs only in test mode.
        /// Outside test mode a saved authentication record is required up front, and the callback
        /// throws if the library still asks for a code. In test mode without a record, sign-in
        /// happens now and the record is saved, so later runs find both the record and the
        /// persisted token cache.
        /// </summary>
        private DeviceCodeCredential CreateDeviceCodeCredential(BaseAccountSettings account, string[] scopes)
        {
            var authenticationRecord = LoadAuthenticationRecord(account);
            if (!IsTest && authenticationRecord == null)
                throw new InvalidOperationException("MS Graph device-code token is not available. Run the Designer connection test once to sign in and populate the delegated token cache.");

            var credential = new DeviceCodeCredential(new DeviceCodeCredentialOptions
            {
                TenantId = account.MsGraphTenantId?.Trim(),
                ClientId = account.MsGraphClientId?.Trim(),
                TokenCachePersistenceOptions = CreateTokenCacheOptions(account),
                AuthenticationRecord = authenticationRecord,
                DeviceCodeCallback = (code, cancellation) =>
                {
                    if (!IsTest)
                        throw new InvalidOperationException("MS Graph device-code token is not available. Run the Designer connection test once to sign in and populate the delegated token cache.");
                    Progress?.Report(new ProgressMessage(code.Message, 0, ProgressTypes.Error));
                    return Task.CompletedTask;
                }
            });

            if (IsTest && authenticationRecord == null)
            {
                try
                {
                    // Authentication failures are rethrown as InvalidOperationException. The
                    // public-client error gets its own guidance message; any other failure carries
                    // its whole chain of inner messages.
                    SaveAuthenticationRecord(account, credential.Authenticate(new TokenRequestContext(scopes), Ct));
                }
                catch (AuthenticationFailedException ex) when (IsPublicClientFlowDisabled(ex))
                {
                    throw new InvalidOperationException(GetPublicClientFlowDisabledMessage(), ex);
                }
                catch (AuthenticationFailedException ex)
                {
                    throw new InvalidOperationException($"MS Graph device-code authentication failed: {GetExceptionMessages(ex)}", ex);
                }
            }

            return credential;
        }

        /// <summary>
        /// Searches the whole inner-exception chain, ignoring case, for that error code text.
        /// </summary>
        private static bool IsPublicClientFlowDisabled(Exception ex)
        {
            return ContainsExceptionText(ex, "AADSTS7000218");
        }

        private static string GetPublicClientFlowDisabledMessage()
        {
            return "MS Graph device-code authentication failed: Microsoft Entra ID returned AADSTS7000218 because the app registration is not enabled as a public client. In Azure Portal > Microsoft Entra ID > App registrations > Authentication > Advanced settings, set 'Allow public client flows' to 'Yes'. Device-code authentication does not use a client secret.";
        }

        /// <summary>
        /// Collects messages from outermost to innermost and skips blank ones and repeats. An outer
        /// "Login failed" wrapping "Login failed" wrapping "timeout" yields "Login failed timeout".
        /// </summary>
        private static string GetExceptionMessages(Exception ex)
        {
            var messages = new List<string>();
            while (ex != null)
            {
                if (!string.IsNullOrWhiteSpace(ex.Message))
                    messages.Add(ex.Message);
                ex = ex.InnerException;
            }

            return string.Join(" ", messages.Distinct());
        }

        /// <summary>
        /// Checks each Message down the inner chain and stops at the first match; a null exception
        /// gives false.
        /// </summary>
        private static bool ContainsExceptionText(Exception ex, string value)
        {
            while (ex != null)
            {
                if ((ex.Message?.IndexOf(value, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// The cache name includes the account id and the trimmed client id, so each account and
        /// app registration keeps its own persisted tokens.
        /// </summary>
        private static TokenCachePersistenceOptions CreateTokenCacheOptions(BaseAccountSettings account)
        {
            return new TokenCachePersistenceOptions
            {
                Name = "Brateria.MsGraph." + account.Id.ToString() + "." + account.MsGraphClientId?.Trim(),
                UnsafeAllowUnencryptedStorage = true
            };
        }

        /// <summary>
        /// Returns null when no record has been saved yet; outside test mode that makes device-code
        /// login fail at once.
        /// </summary>
        private static AuthenticationRecord LoadAuthenticationRecord(BaseAccountSettings account)
        {
            var path = GetAuthenticationRecordFile(account);
            if (!File.Exists(path))
                return null;

            using var stream = File.OpenRead(path);
            return AuthenticationRecord.Deserialize(stream);
        }

        /// <summary>
        /// Creates the directory if needed and overwrites any earlier record for this account and
        /// client id.
        /// </summary>
        private static void SaveAuthenticationRecord(BaseAccountSettings account, AuthenticationRecord authenticationRecord)
        {
            var path = GetAuthenticationRecordFile(account);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = File.Create(path);
            authenticationRecord.Serialize(stream);
        }

        /// <summary>
        /// The client id is made safe for file names by replacing every character that is not a
        /// letter or digit with an underscore: ab-12 becomes ab_12, and a null id becomes empty.
        /// The file is named from the account id, a dot, that text and .authrecord, under the local
        /// application data folder.
        /// </summary>
        private static string GetAuthenticationRecordFile(BaseAccountSettings account)
        {
            var clientId = new string((account.MsGraphClientId ?? "").Select(p => char.IsLetterOrDigit(p) ? p : '_').ToArray());
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brateria", "MsGraph", account.Id.ToString() + "." + clientId + ".authrecord");
        }

        /// <summary>
        /// Mailbox precedence: the explicit mailbox, then the user name for ROPC, then
        /// MailboxFilled.
        /// </summary>
        private static string ResolveMailbox(BaseAccountSettings account, MailAccountUser user)
        {
            if (!string.IsNullOrWhiteSpace(user.Mailbox))
                return user.Mailbox;
            if (account.MsGraphAuthType == MsGraphAuthTypes.ResourceOwnerPasswordCredentials && !string.IsNullOrWhiteSpace(user.UserName))
                return user.UserName;
            return user.MailboxFilled;
        }

        /// <summary>
        /// Keeps an existing client. Otherwise it finds the account user by user name and filled
        /// mailbox, then by mailbox alone, and builds the client without a cancellation check; if
        /// neither finds a user, it throws.
        /// </summary>
        private void EnsureClient(BaseDocumentProcess docProcess, BaseAccountSettings account)
        {
            if (_client != null)
                return;
            var userIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            if (userIndex < 0)
                userIndex = account.MailAccountUsers.FindIndex(p => p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            if (userIndex < 0)
                throw new Exception("Mail account user cannot be resolved for MS Graph action");
            _client = InitializeClient(userIndex, account, false);
        }

        /// <summary>
        /// Retry wrapper: each failure disposes the client. Outside test mode, attempts 0 and 1
        /// wait two seconds and reconnect, and the third failure is rethrown. In test mode the
        /// first failure is rethrown. Cancellation is never retried.
        /// </summary>
        private GraphMailboxInfo GetMailboxInfo(int userIndex, BaseAccountSettings account, bool allowCancellation)
        {
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    if (allowCancellation) Ct.ThrowIfCancellationRequested();
                    return _client.GetMailboxInfo(Ct);
                }
                catch (OperationCanceledException) { Disconnect(); throw; }
                catch (Exception)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage($@"Retrieving mailbox info failed on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        if (retries < 2)
                        {
                            DelayRetry(TimeSpan.FromSeconds(2));
                            _client = InitializeClient(userIndex, account);
                        }
                        else throw;
                    } else throw;
                }
            }
            throw new Exception(@"Mailbox information can not be read");
        }

        /// <summary>
        /// Lists one folder and, when recursive, each subfolder depth first, labelling subfolder
        /// messages with slash-joined display names such as Inbox/Orders/Open. Each nested call has
        /// its own retries, and a failure that escapes them makes this level retry its whole
        /// listing. result is not reset between attempts, so a retry can add entries again; Import
        /// removes them by id.
        /// </summary>
        private List<MsGraphMessageInfoExt> ListMessages(int userIndex, BaseAccountSettings account, string folderId, string folderName, MsGraphMailQuery query, bool recursive)
        {
            var result = new List<MsGraphMessageInfoExt>();
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    foreach (var msg in _client.ListMessages(folderId, query, false, Ct))
                        result.Add(new MsGraphMessageInfoExt(folderName, folderId, msg));
                    if (recursive)
                    {
                        foreach (var folder in _client.ListSubFolders(folderId, Ct))
                        {
                            result.AddRange(ListMessages(userIndex, account, folder.Id, folderName + @"/" + folder.DisplayName, query, recursive));
                        }
                    }
                    break;
                }
                catch (OperationCanceledException) { Disconnect(); throw; }
                catch (Exception)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage($"Listing message infos failed on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        if (retries < 2)
                        {
                            DelayRetry(TimeSpan.FromSeconds(1));
                            _client = InitializeClient(userIndex, account);
                        }
                        else throw;
                    } else throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Same retry scheme as GetMailboxInfo with a three-second wait; it supplies the folder
        /// tree built for test mode.
        /// </summary>
        private List<GraphMailFolderInfo> ListSubFolders(int userIndex, BaseAccountSettings account, string folderId)
        {
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    return _client.ListSubFolders(folderId, Ct);
                }
                catch (OperationCanceledException) { Disconnect(); throw; }
                catch (Exception)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage($"Listing folder infos failed on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        if (retries < 2)
                        {
                            DelayRetry(TimeSpan.FromSeconds(3));
                            _client = InitializeClient(userIndex, account);
                        }
                        else throw;
                    } else throw;
                }
            }
            return new List<GraphMailFolderInfo>();
        }

        /// <summary>
        /// Returns null when Graph reports the item not found, before the client is disposed, so
        /// callers skip a message that was moved elsewhere. Other failures are retried with a
        /// two-second wait, even in test mode, and the third is rethrown.
        /// </summary>
        private MailMessage FetchMessage(int userIndex, BaseAccountSettings account, MsGraphMessageInfo msgInfo, int messageIndex)
        {
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    return _client.FetchMessage(msgInfo.Id, Ct);
                }
                catch (OperationCanceledException) { Disconnect(); throw; }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("ErrorItemNotFound")) return null;
                    Disconnect();
                    Progress.Report(new ProgressMessage($"Download failed on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                    if (retries < 2)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account);
                    }
                    else throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Marks one message read in up to three attempts, reconnecting without a cancellation
        /// check so finalization can finish after a stop. Every exception type is retried, and the
        /// third failure is rethrown.
        /// </summary>
        internal void SetReadFlag(int userIndex, BaseAccountSettings account, string messageId, int processId)
        {
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    _client.SetReadFlag(messageId, true, Ct);
                    break;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage($"Failed to set message as read on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), processId));
                    if (retries < 2)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else throw;
                }
            }
        }

        /// <summary>
        /// Returns the id Graph assigns to the moved message, which callers store as the new
        /// UniqueUri; it retries the same way as SetReadFlag.
        /// </summary>
        private string MoveItem(int userIndex, BaseAccountSettings account, string itemId, string destinationFolderId, int processId)
        {
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    return _client.MoveMessage(itemId, destinationFolderId, Ct);
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage($"Failed to move message on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), processId));
                    if (retries < 2)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else throw;
                }
            }
            throw new InvalidOperationException("This point should never be reached");
        }

        /// <summary>
        /// An explicit isPermanentDelete wins; otherwise both permanent finalize logic values mean
        /// a permanent delete. For example, null with DeleteAfterProcessingPermanently deletes
        /// permanently, while false always deletes non-permanently, whatever the settings say.
        /// </summary>
        internal void DeleteMessage(int userIndex, BaseAccountSettings account, string messageId, int processId, CompletionSettings comp, bool? isPermanentDelete = null)
        {
            var permanent = isPermanentDelete ?? (comp.FinalizeLogicMail == FinalizeLogic.DeletePermanently || comp.FinalizeLogicMail == FinalizeLogic.DeleteAfterProcessingPermanently);
            Progress.Report(new ProgressMessage($"Deleting message " + (permanent ? "(permanently)" : ""), processId));
            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    _client.DeleteMessage(messageId, permanent, Ct);
                    break;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage($"Failed to delete message " + (permanent ? "(permanently)" : "") + $" on attempt {retries}" + (retries < 3 ? " ... Reconnecting client" : ""), processId));
                    if (retries < 2)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else throw;
                }
            }
        }

        /// <summary>
        /// Moves a message into the workflow's processing folder, which must exist, and updates
        /// ProcessingMailFolder and UniqueUri. Failures other than cancellation become
        /// MoveObjectFailedException; a mailbox info failure happens before the try and propagates
        /// unchanged.
        /// </summary>
        private void MoveMessageToProcessingFolder(int userIndex, BaseAccountSettings account, MsGraphMessageInfo msgInfo, string mailFolderProcessingPath, BaseDocumentProcess docProcess)
        {
            var mailboxInfo = GetMailboxInfo(userIndex, account, false);
            try
            {
                Progress.Report(new ProgressMessage(@"Moving message to processing mail folder: " + mailFolderProcessingPath, docProcess.ProcessId));
                var folderId = GetFolderId(mailFolderProcessingPath, mailboxInfo.RootId, account.MailFolderAliases, out var folderName, false);
                docProcess.ProcessingMailFolder = folderName;
                docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, folderId, docProcess.EntityProcess.Id);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                throw new MoveObjectFailedException(@"Error moving message to processing folder '" + mailFolderProcessingPath + @"'. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves a slash-separated display path from rootFolderId one segment at a time,
        /// ignoring empty segments. Each segment matches a child's display name ignoring case.
        /// Failing that, the first alias group containing the segment is tried alias by alias, and
        /// the alias that matches replaces the segment. Example: Inbox/Invoices, with alias group
        /// Invoices and Bills and a child named Bills, returns that child's id and folderName
        /// Inbox/Bills. Unmatched segments are created when allowed and otherwise throw; an empty
        /// path throws.
        /// </summary>
        internal string GetFolderId(string folderPath, string rootFolderId, List<MailFolderAlias> folderAliases, out string folderName, bool createFolderIfNotExists, int processId = 0)
        {
            GraphMailFolderInfo folderInfo = null;
            var folders = folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var parentFolderId = rootFolderId;
            for (var i = 0; i < folders.Length; i++)
            {
                var children = GetFolderChildren(parentFolderId);
                folderInfo = children.FirstOrDefault(p => p.DisplayName.Equals(folders[i], StringComparison.InvariantCultureIgnoreCase));
                if (folderInfo == null)
                {
                    var folderFound = false;
                    var aliases = folderAliases.FirstOrDefault(p => p.Aliases.Any(q => q.Equals(folders[i], StringComparison.InvariantCultureIgnoreCase)));
                    if (aliases != null)
                    {
                        foreach (var alias in aliases.Aliases)
                        {
                            folderInfo = children.FirstOrDefault(p => p.DisplayName.Equals(alias, StringComparison.InvariantCultureIgnoreCase));
                            if (folderInfo != null)
                            {
                                folderFound = true;
                                folders[i] = alias;
                                break;
                            }
                        }
                    }

                    if (!folderFound)
                    {
                        if (createFolderIfNotExists)
                        {
                            Progress.Report(new ProgressMessage($"Creating mailfolder '{folders[i]}' of folderpath '{folderPath}'", processId));
                            folderInfo = _client.CreateFolder(parentFolderId, folders[i], Ct);
                            // Drops the parent's cached child list so a later lookup includes the
                            // new folder.
                            _folderChildrenCache.Remove(parentFolderId);
                        }
                        else
                            throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                    }
                }
                if (folderInfo == null)
                    throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                parentFolderId = folderInfo.Id;
            }
            folderName = string.Join(@"/", folders);
            return (folderInfo ?? throw new Exception("Mailfolder '" + folderPath + "' does not exist!")).Id;
        }

        /// <summary>
        /// Lists a parent's children once and serves later lookups from the cache until Disconnect
        /// or a folder deletion empties it; without a client it throws instead of listing.
        /// </summary>
        private List<GraphMailFolderInfo> GetFolderChildren(string parentFolderId)
        {
            if (!_folderChildrenCache.TryGetValue(parentFolderId, out var children))
            {
                if (_client == null)
                    throw new InvalidOperationException("MS Graph client is not initialized.");
                children = _client.ListSubFolders(parentFolderId, Ct);
                _folderChildrenCache[parentFolderId] = children;
            }

            return children;
        }

        /// <summary>
        /// Errors while disposing are swallowed, so callers in catch and finally blocks keep their
        /// own exception. The cache is emptied with the client, so the next lookup lists folders
        /// again through the new client.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                _client?.Dispose();
                _client = null;
                _folderChildrenCache.Clear();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the folder tree shown in test mode: a default entry with an empty id first, then
        /// the tree under the root. These name filters apply only to top-level entries; the
        /// recursive overload filters deeper levels.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, GraphMailboxInfo info)
        {
            var folders = new List<MailFolder>
            {
                new(MailFolder.DefaultFolder, "")
            };
            folders.AddRange(PopulateFoldersList(userIndex, account, info.RootId));
            folders.RemoveAll(p => p.Name.Equals(@"Tasks", StringComparison.InvariantCultureIgnoreCase));
            folders.RemoveAll(p => p.Name.Equals(@"Journal", StringComparison.InvariantCultureIgnoreCase));
            folders.RemoveAll(p => p.Name.Equals(@"Drafts", StringComparison.InvariantCultureIgnoreCase));
            folders.RemoveAll(p => p.Name.Equals(@"Contacts", StringComparison.InvariantCultureIgnoreCase));
            folders.RemoveAll(p => p.Name.Equals(@"Calendar", StringComparison.InvariantCultureIgnoreCase));
            return folders;
        }

        /// <summary>
        /// Skips service folders by name at every level and asks for children only when
        /// ChildFolderCount is positive, which saves one call for each folder without children.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, string folderId)
        {
            var folders = new List<MailFolder>();
            foreach (var folder in ListSubFolders(userIndex, account, folderId))
            {
                if (folder.DisplayName.Equals(@"Conversation Action Settings", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Quick Step Settings", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Contacts", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"News Feed", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Notes", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Suggested Contacts", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Sync Issues", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Tasks", StringComparison.InvariantCultureIgnoreCase) ||
                    folder.DisplayName.Equals(@"Calendar", StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                var node = new MailFolder(folder.DisplayName, folder.Id);
                folders.Add(node);
                if (folder.ChildFolderCount > 0)
                    node.SubFolders = PopulateFoldersList(userIndex, account, folder.Id);
            }
            return folders;
        }

        /// <summary>
        /// Deletes each remembered nested folder that has no subfolders and no messages; asking for
        /// at most one message is enough to decide. A failure is reported and the next folder is
        /// still checked. A deletion clears the whole child cache, so cached lists no longer
        /// include the removed folder.
        /// </summary>
        public override void RemoveEmptyParentFolders()
        {
            foreach (var folder in _removableMailfolderIdList)
            {
                Progress.Report(new ProgressMessage(@"Checking parent mailfolder '" + folder.Value + @"' for deletion when empty", 0, ProgressTypes.Light));
                try
                {
                    if (folder.Value.Contains(@"/")
                        && !_client.ListSubFolders(folder.Key, Ct).Any()
                        && !_client.ListMessages(folder.Key, MsGraphMailQuery.Empty, false, Ct, 1).Any())
                    {
                        Progress.Report(new ProgressMessage(@"Deleting empty parent mailfolder '" + folder.Value + @"'"));
                        _client.DeleteFolder(folder.Key, Ct);
                        _folderChildrenCache.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Progress.Report(new ProgressMessage(@"Error deleting mailfolder '" + folder.Value + @"' - Message: " + ex.Message));
                }
            }
        }

        /// <summary>
        /// Copies listing data into the import info: recipients joined with a pipe, the received
        /// date converted to local time, and a null subject or sender stored as empty. The size
        /// text divides by 1000 and shows two decimals, so 2500 gives 2.50 followed by kb, using
        /// the current culture's decimal separator.
        /// </summary>
        private static void FillImportInfoFromMessage(ImportInfo info, MsGraphMessageInfo msgInfo, BaseAccountSettings account, int userIndex, MsGraphMessageInfoExt folderInfo)
        {
            info.To = string.Join(@"|", msgInfo.To);
            info.Cc = string.Join(@"|", msgInfo.Cc);
            info.DateReceived = msgInfo.DateReceived.ToLocalTime();
            info.Subject = msgInfo.Subject ?? "";
            info.MessageID = msgInfo.MessageId;
            info.UniqueUri = msgInfo.Id; 
            info.ParentMailFolder = folderInfo.MailFolder;
            info.User = account.MailAccountUsers[userIndex].DescriptionFilled;
            info.From = msgInfo.From ?? "";
            info.Size = msgInfo.Size;
            info.SizeString = (info.Size / 1000d).ToString(@"f2") + @"kb";
        }

        /// <summary>
        /// The extension, ignoring case, picks the format: .msg saves as Unicode MSG and .eml as
        /// EML, while any other extension writes nothing.
        /// </summary>
        private static void SaveMessage(MailMessage msg, string fileName)
        {
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".msg":
                    msg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                    break;
                case ".eml":
                    msg.Save(fileName, SaveOptions.DefaultEml);
                    break;
            }
        }
    }
}
