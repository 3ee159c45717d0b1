/*
 * Imports mail from an Outlook PST file opened with Aspose.Email's PersonalStorage, and later
 * applies completion actions to the messages stored in it. Import opens the file into the shared
 * client field and builds a sent-date and read-flag query. It gathers matching messages from the
 * selected or all folders through GetFolderInfo and ListMessages. Then it either records container
 * statistics only, or fetches each message, stores its attachments and hands it to rule matching
 * or to the pending queue. FinalizeProcess finds a message again by folder path and entry id, then
 * deletes it, marks it read or moves it. Non-test runs rename the PST from ".bsy" to ".imp" on
 * success, or write ".err" and delete ".bsy" on failure.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Tools.Search;
using CEImport.Exceptions;
using CEImport.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Connector for PST files; it keeps one open PersonalStorage in the client field and
    /// implements the base connector's finalize and disconnect steps.
    /// </summary>
    public class PstConnector : BaseConnector
    {
        /// <summary>
        /// Shared by every method here: Import assigns it, FinalizeProcess opens the file again
        /// only when it is null, Disconnect disposes it, and test runs dispose it at the end of
        /// Import.
        /// </summary>
        private PersonalStorage client = null;

        public PstConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct)
            : base(imp, isTest, progress, ct)
        {
        }

        /// <summary>
        /// Processes one PST file for an account. fileIndex matters only in test mode, where index
        /// 0 also reports the folder tree. testWrkFolder is used only for test runs with
        /// includeRuleMatching. Errors are reported through progress and, outside test mode,
        /// written next to the PST as a ".err" file.
        /// </summary>
        public void Import(BaseAccountSettings account, int fileIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports, string pstFileName)
        {
            // This check sits before the try block, so returning here skips the finally block and
            // FinalizeAccountProcess does not run.
            if (ct.IsCancellationRequested)
            {
                progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Info));
                return;
            }
            progress.Report(new ProgressMessage("Processing PST file: " + pstFileName, 0, ProgressTypes.Info));
            try
            {
                // Replaces whatever storage the field held before; every later lookup in this call
                // works on this file.
                client = PersonalStorage.FromFile(pstFileName);
                List<string> removeFolders;
                List<MailFolder> mailFolders = new List<MailFolder>();
                // Only the first file of a test run sends the folder tree, as the Object of a
                // progress message. The list built here is reused below when all folders are
                // imported, so the tree is not walked twice.
                if (IsTest && fileIndex == 0)
                {
                    PopulateFoldersList(client.RootFolder, mailFolders);
                    progress.Report(new ProgressMessage("Loading mail folders list"));
                    progress.Report(new ProgressMessage() { Object = mailFolders });
                }
                ct.ThrowIfCancellationRequested();
                progress.Report(new ProgressMessage("Retrieving mails..."));
                PersonalStorageQueryBuilder queryBuilder = new PersonalStorageQueryBuilder();
                // The lower bound is always applied; a message must have been sent on or after
                // MaxDateReceived.
                queryBuilder.SentDate.Since(account.MaxDateReceived);
                // A year after 2050 means no upper bound. For example, a MaxDateReceivedTo in 2099
                // adds no Before clause, while one in 2024 does.
                if (account.MaxDateReceivedTo.Year <= 2050)
                {
                    queryBuilder.SentDate.Before(account.MaxDateReceivedTo);
                }
                // Unread-only imports keep just the messages whose MAPI flags lack MSGFLAG_READ.
                if (account.ImportUnreadOnly == true)
                {
                    queryBuilder.HasNoFlags(MapiMessageFlags.MSGFLAG_READ);
                }

                MailQuery query = queryBuilder.GetQuery();

                List<PstMessageInfoExt> foundMessages = new List<PstMessageInfoExt>();
                List<string> checkedFolders = new List<string>();
                // The general catch below handles this exception; outside test mode it writes the
                // ".err" file and deletes ".bsy".
                if (!account.MailFolders.Any() && !account.ImportAllMailFolders)
                {
                    throw new Exception("No mail folder selected");
                }
                FolderInfo currFolder = null;
                if (account.ImportAllMailFolders)
                {
                    // mailFolders is still empty unless the test branch above filled it.
                    if (!mailFolders.Any())
                    {
                        progress.Report(new ProgressMessage("Loading mail folders list"));
                        PopulateFoldersList(client.RootFolder, mailFolders);
                    }
                    progress.Report(new ProgressMessage("Checking all folders..."));
                    // These names are compared with List.Contains, so the match is exact and
                    // case-sensitive, unlike the case-insensitive filter in PopulateFoldersList.
                    removeFolders = new List<string>();
                    removeFolders.Add("Conversation Action Settings");
                    removeFolders.Add("Quick Step Settings");
                    removeFolders.Add("Contacts");
                    removeFolders.Add("News Feed");
                    removeFolders.Add("Notes");
                    removeFolders.Add("Suggested Contacts");
                    removeFolders.Add("Sync Issues");
                    removeFolders.Add("Tasks");
                    removeFolders.Add("Yammer Root");
                    removeFolders.Add("Conversation History");
                    removeFolders.Add("Calendar");

                    // mailFolders holds only the root's direct children, so this loop visits
                    // top-level folders. Deeper folders are reached only when ImportRecursive is
                    // set. A folder is also skipped when any configured folder path starts with
                    // its name.
                    foreach (MailFolder mailFolder in mailFolders)
                    {
                        if (!removeFolders.Contains(mailFolder.Name) && !account.MailFolders.Any(p => p.StartsWith(mailFolder.Name)))
                        {
                            progress.Report(new ProgressMessage("Checking folder " + mailFolder.NameUnfiltered));
                            currFolder = GetFolderInfo(mailFolder.Name);
                            foundMessages.AddRange(ListMessages(account, currFolder, mailFolder.Name, query, account.ImportRecursive, checkedFolders));
                        }
                    }
                    // The root is read without recursion and under its own display name, so
                    // messages stored directly in the root are included without reading the
                    // subfolders a second time.
                    progress.Report(new ProgressMessage("Checking root folder: " + client.RootFolder.DisplayName));
                    currFolder = client.RootFolder;
                    foundMessages.AddRange(ListMessages(account, currFolder, client.RootFolder.DisplayName, query, false, checkedFolders));
                }
                else
                {
                    // Each configured path is resolved by GetFolderInfo, which throws if a segment
                    // does not exist, so a single missing folder aborts the whole file.
                    foreach (string folderName in account.MailFolders)
                    {
                        progress.Report(new ProgressMessage("Checking folder " + folderName));
                        currFolder = GetFolderInfo(folderName);
                        foundMessages.AddRange(ListMessages(account, currFolder, folderName, query, account.ImportRecursive, checkedFolders));
                    }
                }
                if (IsTest)
                {
                    // Test runs also resolve every folder named by the account's rules.
                    // GetFolderInfo throws for a missing path, so a rule pointing at an absent
                    // folder ends the test with an error message.
                    foreach (string folderName in account.GetStoredMailFolders(account, true).Select(p => p.Key).Distinct())
                    {
                        progress.Report(new ProgressMessage("Checking rule folder " + folderName));
                        currFolder = GetFolderInfo(folderName);
                    }
                }

                int messageCount = foundMessages.Count;
                progress.Report(new ProgressMessage("Mail count: " + messageCount.ToString()));

                // Container-only mode treats the whole PST as one imported object with counts and
                // file metadata, rather than importing the messages one by one.
                if (account.ExtractContainerDataOnly)
                {
                    BaseDocumentProcess docProcess = new BaseDocumentProcess(0, pstFileName, BaseImporter.BaseSettings?.DataBaseSettings);
                    docProcess.AccountSettings = account;

                    ImportInfo pstInfo = new ImportInfo(ImportObjectTypes.PST);
                    pstInfo.PstFileNameFull = pstFileName;
                    pstInfo.TotalMessageCount = messageCount;
                    pstInfo.TotalFolderCount = checkedFolders.Count;
                    pstInfo.MessageID = pstFileName;
                    FileInfo fileInfo = new FileInfo(pstFileName);
                    pstInfo.Size = fileInfo.Length;
                    pstInfo.DateCreated = fileInfo.CreationTime;
                    pstInfo.DateModified = fileInfo.LastWriteTime;
                    docProcess.Info = pstInfo;
                    // No download phase exists in this mode, so all four timestamps share one
                    // value.
                    docProcess.StartProcessTime = DateTime.Now;
                    docProcess.StartDownloadTime = docProcess.StartProcessTime;
                    docProcess.EndDownloadTime = docProcess.StartProcessTime;
                    docProcess.EndProcessTime = docProcess.StartProcessTime;

                    if (!IsTest)
                    {
                        (bool added, int id) = new ReportDataHandler(null, progress, ct).LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, pstInfo);
                        int i = 0;
                        // Every found message is extracted here, before the added check below, so
                        // the attachment and error totals are complete even for a PST that is then
                        // ignored.
                        foreach (PstMessageInfoExt foundMessage in foundMessages)
                        {
                            i++;
                            try
                            {
                                progress.Report(new ProgressMessage($"Processing mail {i} of {messageCount}", 0, ProgressTypes.Default));
                                MapiMessage mapiMessage = client.ExtractMessage(foundMessage.Info);
                                pstInfo.TotalAttachmentCount += mapiMessage.Attachments.Count;
                            }
                            catch (Exception ex)
                            {
                                // An extraction failure only counts toward TotalMessageErrorCount;
                                // the loop goes on with the next message.
                                pstInfo.TotalMessageErrorCount++;
                            }
                        }

                        if (!added)
                        {
                            progress.Report(new ProgressMessage($"PST is already in progress with ID {id} and will be ignored", 0, ProgressTypes.Highlight));
                            return;//return, because PST is already running
                        }
                        // Rule matching runs now when the service is set to process pending
                        // matching; otherwise the document is queued with this connector for
                        // later.
                        if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                        {
                            progress.Report(new ProgressMessage("Performing rule matching..."));
                            ProcessRuleMatching(docProcess, false, null);
                            return;
                        }
                        else
                        {
                            StoreRuleMatchPending(docProcess, this);
                        }
                    }
                    // Returning here skips the ".bsy" to ".imp" rename at the end of the try
                    // block; the finally block still runs.
                    return;
                }

                // Zero or a negative limit means no cap. For example, 120 found and a limit of 50
                // gives a messageCount of 50.
                if (account.MaxImportsPerPolling > 0)
                {
                    messageCount = Math.Min(messageCount, account.MaxImportsPerPolling);
                }

                progress.Report(new ProgressMessage() { Object = pstFileName });
                if (messageCount > 0)
                {
                    progress.Report(new ProgressMessage("Checking first " + messageCount.ToString() + " messages..."));
                    // The loop condition reads messageCount on every pass, so the increase made
                    // when a message is skipped extends the loop.
                    for (int foundCounter = 0; foundCounter <= messageCount - 1; foundCounter++)
                    {
                        // A failed memory check stops the file without the ".imp" rename, leaving
                        // the ".bsy" file in place for a later pass.
                        if (!IsTest && !BaseImporter.CheckMemoryValid())
                        {
                            return;
                        }
                        if (ct.IsCancellationRequested)
                        {
                            progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Info));
                            return;
                        }

                        if (!IsTest)
                        {
                            /*Check valid license*/
                            if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                            {
                                throw new OutOfVolumeException();
                            }
                        }

                        ImportInfo mailInfo = new ImportInfo(ImportObjectTypes.PSTMessage);
                        mailInfo.PstFileNameFull = pstFileName;
                        BaseDocumentProcess docProcess = null;
                        try
                        {
                            MessageInfo msgInfo = foundMessages[foundCounter].Info;

                            DateTime startDateTime = DateTime.Now;
                            DateTime endDateTime = DateTime.Now;

                            Aspose.Email.MailMessage currMessage = null;
                            string addr = "";

                            /*Get basic information about mail (Subject, ID, Origin, Destination)*/
                            mailInfo.Subject = (msgInfo.Subject != null) ? msgInfo.Subject : "";
                            // The file name keeps message ids distinct across PST files. For
                            // "C:\in\a.pst" and entry id "00AB", MessageID becomes "a.pst_00AB".
                            mailInfo.MessageID = Path.GetFileName(pstFileName) + "_" + msgInfo.EntryIdString;
                            // The entry id string is the key FinalizeProcess later uses to find
                            // the message again in its folder.
                            mailInfo.UniqueUri = msgInfo.EntryIdString;
                            mailInfo.ParentMailFolder = foundMessages[foundCounter].MailFolder;
                            mailInfo.From = msgInfo.SenderRepresentativeName;

                            mailInfo.To = msgInfo.DisplayTo;
                            mailInfo.Cc = msgInfo.DisplayCC;

                            int id = 0;
                            if (!IsTest)
                            {
                                (bool added, int objectId) = new ReportDataHandler(null, progress, ct).LogInitialObjectFast(BaseImporter.BaseSettings.DataBaseSettings, mailInfo);
                                if (!added)
                                {
                                    progress.Report(new ProgressMessage("=== Parsing message " + (foundCounter + 1).ToString() + " of " + messageCount.ToString() + " ===", 0, ProgressTypes.Highlight));
                                    progress.Report(new ProgressMessage("MailFolder: " + mailInfo.ParentMailFolder, 0, ProgressTypes.Highlight));
                                    progress.Report(new ProgressMessage("[*] Subject: " + mailInfo.Subject, 0, ProgressTypes.Highlight));
                                    progress.Report(new ProgressMessage("From: " + mailInfo.From, 0, ProgressTypes.Highlight));
                                    progress.Report(new ProgressMessage($"Message is already in progress with ID {objectId} and will be ignored", 0, ProgressTypes.Highlight));
                                    // A skipped message does not count toward the cap. For
                                    // example, 10 found, limit 3, and message 0 skipped gives a
                                    // messageCount of 4, so indices 0 to 3 are visited. The Min
                                    // keeps the index within foundMessages.
                                    messageCount = Math.Min(foundMessages.Count, messageCount + 1); //simply skip already processed mail
                                    continue;
                                }
                                id = objectId;
                            }
                            progress.Report(new ProgressMessage("=== Parsing message " + (foundCounter + 1).ToString() + " of " + messageCount.ToString() + " ===", 0, ProgressTypes.Highlight));
                            progress.Report(new ProgressMessage("MailFolder: " + mailInfo.ParentMailFolder, 0));

                            if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoSubject)
                            {
                                progress.Report(new ProgressMessage("[*] Subject: " + mailInfo.Subject, 0));
                            }

                            // Test runs use a document process without database settings. Without
                            // rule matching, only the header fields read from the message index
                            // are reported.
                            if (IsTest)
                            {
                                docProcess = new BaseDocumentProcess(foundCounter, pstFileName, null);

                                if (includeRuleMatching)
                                {
                                    //download mail
                                    progress.Report(new ProgressMessage($"Downloading message " + (foundCounter + 1).ToString(), 0, ProgressTypes.Info));
                                    // The test flow downloads and parses the full message only
                                    // when rule matching is requested.
                                    currMessage = FetchMessage(account, msgInfo, foundCounter);

                                    mailInfo.DateReceived = currMessage.Date.ToLocalTime();
                                    mailInfo.From = currMessage.From != null ? currMessage.From.ToString() : "";
                                    progress.Report(new ProgressMessage("From: " + mailInfo.From, 0));

                                    docProcess.CurrentMessage = currMessage;
                                    docProcess.UniqueUri = msgInfo.EntryIdString;

                                    addr = "";
                                    // Recipients are joined with "|". For example, two recipients
                                    // a and b give "a|b".
                                    for (int j = 0; j < currMessage.To.Count; j++)
                                    {
                                        addr += (addr.Equals("") ? "" : "|") + currMessage.To[j].ToString();
                                    }
                                    mailInfo.To = addr;

                                    addr = "";
                                    for (int j = 0; j < currMessage.CC.Count; j++)
                                    {
                                        addr += (addr.Equals("") ? "" : "|") + currMessage.CC[j].ToString();
                                    }
                                    mailInfo.Cc = addr;
                                    // The working folder is named from the test folder, a
                                    // timestamp and the message index; it is deleted with its
                                    // contents once matching finishes.
                                    docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), foundCounter.ToString());

                                    //attachment handling
                                    StoreAttachments(currMessage, mailInfo, docProcess, account.AttachmentType);

                                    mailInfo.Body = currMessage.Body;
                                    mailInfo.BodyHtml = currMessage.HtmlBody;
                                    mailInfo.Subject = (currMessage.Subject != null) ? currMessage.Subject : "";
                                    mailInfo.Priority = currMessage.Priority;

                                    mailInfo.CurrentMailMessage = currMessage;

                                    progress.Report(new ProgressMessage("Performing rule matching..."));
                                    (List<StatsRuleStep> stepStats, ActivityContainer containerSettings) = docProcess.GetDocProcessExecutionBlock(mailInfo, account,
                                        progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);

                                    // Cleared after matching, so the mailInfo reported to the
                                    // caller below does not carry the parsed message.
                                    mailInfo.CurrentMailMessage = null;
                                    progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));
                                    mailInfo.MatchedRules = stepStats;
                                    mailInfo.MatchedContainer = containerSettings;
                                    progress.Report(new ProgressMessage("Message matched to: " + string.Join("; ", mailInfo.MatchedContainer?.Name)));
                                    Directory.Delete(docProcess.AccountTempFolder, true);
                                }
                                progress.Report(new ProgressMessage(){Object = mailInfo});
                            }
                            else
                            {
                                // The live import path: the document gets the database id from the
                                // initial log, so later steps update that record.
                                docProcess = new BaseDocumentProcess(foundCounter, pstFileName, BaseImporter.BaseSettings.DataBaseSettings);
                                docProcess.AccountSettings = account;
                                docProcess.StartDownloadTime = DateTime.Now;
                                docProcess.StartProcessTime = DateTime.Now;
                                docProcess.ImportedObjectId = id;
                                try
                                {
                                    // currMessage is only assigned in the test branch, so this
                                    // always fetches the message.
                                    if (currMessage == null)
                                    {
                                        currMessage = FetchMessage(account, msgInfo, foundCounter);
                                    }

                                    // A missing message is reported and skipped without a database
                                    // error entry.
                                    if (currMessage == null)
                                    {
                                        progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Highlight));
                                        continue;
                                    }

                                    mailInfo.From = currMessage.From != null ? currMessage.From.ToString() : "";
                                    mailInfo.Subject = (currMessage.Subject != null) ? currMessage.Subject : "";
                                    mailInfo.CurrentMailMessage = currMessage;

                                    if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoFrom)
                                    {
                                        progress.Report(new ProgressMessage("From: " + mailInfo.From, 0));
                                    }

                                    /*Check valid license*/
                                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                                    {
                                        throw new OutOfVolumeException();
                                    }

                                    addr = "";
                                    for (int j = 0; j < currMessage.To.Count; j++)
                                    {
                                        addr += (addr.Equals("") ? "" : "|") + currMessage.To[j].ToString();
                                    }
                                    mailInfo.To = addr;

                                    addr = "";
                                    for (int j = 0; j < currMessage.CC.Count; j++)
                                    {
                                        addr += (addr.Equals("") ? "" : "|") + currMessage.CC[j].ToString();
                                    }
                                    mailInfo.Cc = addr;

                                    mailInfo.DateReceived = currMessage.Date.ToLocalTime();
                                    endDateTime = DateTime.Now;
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    docProcess.InitProcessNote = "Error downloading message: " + msgInfo.EntryIdString + " - Error: " + ex.Message;
                                    progress.Report(new ProgressMessage(docProcess.InitProcessNote, 0));
                                    if (!IsTest)
                                    {
                                        if (mailInfo == null)
                                        {
                                            mailInfo = new ImportInfo(ImportObjectTypes.PSTMessage);
                                            mailInfo.PstFileNameFull = pstFileName;
                                        }
                                        // startDateTime was taken before the fetch, so the
                                        // recorded download span begins before the failed attempt.
                                        docProcess.StartProcessTime = startDateTime;
                                        docProcess.StartDownloadTime = startDateTime;
                                        docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error downloading email with index" + foundCounter.ToString() + " Error: " + ex.Message)));
                                        docProcess.AccountSettings = account;
                                        docProcess.InitProcessAction = InitProcessActions.MoveSource;
                                        ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings.DataBaseSettings, mailInfo, docProcess, false, false);
                                        if (CEBaseSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                        {
                                            BaseImporter.SendGlobalErrorMailOther(null, docProcess, account);
                                        }
                                    }
                                    continue;
                                }

                                docProcess.CurrentMessage = currMessage;
                                docProcess.UniqueUri = msgInfo.EntryIdString;

                                // Working folders sit under the global temp folder, named by the
                                // account name without spaces ("My Account" becomes "MyAccount")
                                // and the message index.
                                docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), foundCounter.ToString());

                                //attachment handling
                                StoreAttachments(currMessage, mailInfo, docProcess, account.AttachmentType);

                                mailInfo.Priority = currMessage.Priority;
                                mailInfo.Body = currMessage.Body;
                                mailInfo.BodyHtml = currMessage.HtmlBody;
                                mailInfo.Subject = (currMessage.Subject != null) ? currMessage.Subject : "";

                                // SrcMailFolder together with UniqueUri is what FinalizeProcess
                                // passes to GetFolderInfo and the entry id lookup to find this
                                // message again.
                                docProcess.SrcMailFolder = mailInfo.ParentMailFolder;
                                docProcess.Info = mailInfo;
                                docProcess.EndDownloadTime = endDateTime;
                                docProcess.ProcessTagDescription = "[FROM] " + docProcess.Info.From + " - [SUBJECT] " + docProcess.Info.Subject;

                                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                                {
                                    progress.Report(new ProgressMessage("Performing rule matching..."));
                                    // A false result ends the whole file here without the ".imp"
                                    // rename.
                                    if (!ProcessRuleMatching(docProcess, false, null))
                                    {
                                        return; //Process was cancelled
                                    }
                                }
                                else
                                {
                                    StoreRuleMatchPending(docProcess, this);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Cancellation and errors from parallel tasks go on to the outer
                            // handlers; any other error affects only this message, and the loop
                            // continues.
                            if (e is OperationCanceledException || e is AggregateException)
                            {
                                throw;
                            }

                            if (IsTest)
                            {
                                progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with PST file '{1}'. Message: {2}", account.Name, pstFileName, e.Message)));
                            }
                            else
                            {
                                // Matching is done on the message text, so only errors whose
                                // message contains this phrase increase the importer's
                                // out-of-memory counter.
                                if (e.Message.Contains("Insufficient memory"))
                                {
                                    BaseImporter.OutOfMemoryExceptionCounter++;
                                }

                                progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with PST file '{1}'. Message: {2}", account.Name, pstFileName, e.Message), e));
                                // A fresh document process carries the failed mailInfo and
                                // exception into the global error mail.
                                docProcess = new BaseDocumentProcess(0, pstFileName, BaseImporter.BaseSettings.DataBaseSettings);
                                docProcess.Info = mailInfo;
                                docProcess.AddException((new ProcessException(new ActivityContainer(), e)));
                                docProcess.AccountSettings = account;
                                BaseImporter.SendGlobalErrorMailOther(e, docProcess, account);
                            }
                        }
                    }
                }

                if (!IsTest)
                {
                    // Reached only when the loop ran to its end. The rename marks the file as
                    // imported; File.Move throws if the ".bsy" file is absent, and the general
                    // catch below handles that.
                    File.Move(pstFileName + ".bsy", pstFileName + ".imp");
                }
            }
            catch (OperationCanceledException)
            {
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (AggregateException ae)
            {
                //Errors happen in regards to parallel tasks
                if (!(ae.InnerException is OperationCanceledException))
                {
                    // Encoding.Unicode writes the error text as UTF-16. Deleting ".bsy" and then
                    // rethrowing hands the failure to the caller after the files are updated.
                    File.WriteAllText(pstFileName + ".err", ae.InnerException.Message + " - " + ae.InnerException.StackTrace, Encoding.Unicode);
                    File.Delete(pstFileName + ".bsy");
                    throw;
                }
                else
                { 
                    progress.Report(new ProgressMessage("Rule matching was cancelled."));
                }
            }
            catch (Exception ex)
            {
                if (IsTest)
                {
                    progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with PST file '{1}'. Message: {2}", account.Name, pstFileName, ex.Message)));
                }
                else
                {
                    progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with PST file '{1}'. Message: {2}", account.Name, pstFileName, ex.Message), ex));
                    // The ".err" file holds the message and stack trace; the ".bsy" marker is
                    // removed and no ".imp" file is created.
                    File.WriteAllText(pstFileName + ".err", ex.Message + " - " + ex.StackTrace, Encoding.Unicode);
                    File.Delete(pstFileName + ".bsy");

                    BaseDocumentProcess docProcess = new BaseDocumentProcess(0, pstFileName, BaseImporter.BaseSettings.DataBaseSettings);
                    docProcess.AddException((new ProcessException(new ActivityContainer(), ex)));
                    docProcess.AccountSettings = account;
                    BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
                }
            }
            finally
            {
                // Outside test mode the storage is not disposed here. It stays in the field, where
                // FinalizeProcess can use it without opening the file again.
                if (!IsTest)
                {
                    FinalizeAccountProcess();
                }
                else if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks for cancellation, extracts the MAPI message and converts it with default
        /// MailConversionOptions. On failure it reports the index and header fields, then rethrows
        /// so the caller's catch decides what follows.
        /// </summary>
        private Aspose.Email.MailMessage FetchMessage(BaseAccountSettings account, MessageInfo msgInfo, int messageIndex)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                return client.ExtractMessage(msgInfo).ToMailMessage(new MailConversionOptions());
            }
            catch (Exception ex)
            {
                progress.Report(new ProgressMessage($"Error fetching message '{messageIndex}' -- From: {msgInfo.SenderRepresentativeName} -- To: {msgInfo.DisplayTo} -- Subject: {msgInfo.Subject}"));
                throw;
            }
        }

        private void DisplayFolderContents(FolderInfo folderInfo)
        {
            // Get all the messages available inside the folder
            folderInfo.GetContents();

            //if current folder has sub folders, show them. (Recursion)
            if (folderInfo.HasSubFolders)
            {
                foreach (FolderInfo childFolder in folderInfo.GetSubFolders())
                {
                    DisplayFolderContents(childFolder);
                }

            }
        }

        /// <summary>
        /// Collects the messages matching the query in one folder and pairs each with its folder
        /// path. Each visited path is appended to checkedFolders, which Import counts as
        /// TotalFolderCount.
        /// </summary>
        private List<PstMessageInfoExt> ListMessages(BaseAccountSettings account, FolderInfo folderInfo, string folderName, MailQuery query, bool recursive, List<string> checkedFolders)
        {
            List<PstMessageInfoExt> messageInfos = new List<PstMessageInfoExt>();
            try
            {
                ct.ThrowIfCancellationRequested();
                checkedFolders.Add(folderName);
                foreach (MessageInfo messageInfo in folderInfo.GetContents(query))
                {
                    messageInfos.Add(new PstMessageInfoExt(folderName, messageInfo));
                }

                //if current folder has sub folders, show them. (Recursion)
                if (recursive)
                {
                    foreach (FolderInfo childFolder in folderInfo.GetSubFolders())
                    {
                        // Child paths are built as parent + "/" + display name. For example,
                        // "Inbox" with child "Orders" gives "Inbox/Orders", the form GetFolderInfo
                        // later splits.
                        messageInfos.AddRange(ListMessages(account, childFolder, folderName + "/" + childFolder.DisplayName, query, recursive, checkedFolders));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, disposes the storage before rethrowing to
                // Import's handlers.
                Disconnect();
                throw;
            }
            return messageInfos;
        }

        /// <summary>
        /// Applies the completion step for one processed object: it picks the completion settings,
        /// performs delete, mark-read or move on the PST message, sends error notifications and
        /// logs the final statistics.
        /// </summary>
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            string processResult = GenerateProcessResult(docProcess);
            FinalizeProcessLicense(docProcess, isError);

            BaseAccountSettings account = docProcess.AccountSettings;
            Workflow workflow = docProcess.SelectedWorkflow;

            // On error, the workflow's error completion settings replace the active ones, so the
            // read and move steps below use the error configuration.
            if (isError && workflow != null)
            {
                workflow.ActiveCompletionSettings = workflow.CompletionErrorSettings;
            }

            // Without a workflow, the account's selected container settings are used; the as-cast
            // gives null when those settings are not CompletionSettings, and then no PST action
            // runs.
            CompletionSettings compSettings = (workflow != null ? workflow.ActiveCompletionSettings : account.SelectedExecutionContainer?.ActivitySettings) as CompletionSettings;

            account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.Mailbox.Equals(docProcess.CurrentMailAccountUser.Mailbox));

            int processId = docProcess.EntityProcess.Id;

            bool isCompError = false;

            // Whole-PST objects from container-only mode have no single message to act on, so they
            // are excluded.
            if (compSettings != null && docProcess.Info.ObjectType != ImportObjectTypes.PST)
            { 
                //Open current PST in case of service workflow has changed it

                try
                {
                    // The storage may have been released after the import pass, so it is reopened
                    // from the batch's PST file when needed.
                    if (client == null)
                    {
                        client = PersonalStorage.FromFile(docProcess.PstFileName);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error opening PST, please make sure the PST file can be reached. Message: " + ex.Message);
                }

                MessageInfo msgInfo = null;
                FolderInfo currFolder = null;
                FinalizeLogic finalizeLogic = compSettings.FinalizeLogicMail;

                // The message is looked up only when an action needs it. First throws when no
                // message in SrcMailFolder has the stored entry id.
                if (compSettings.SetAsRead || (workflow?.CompletionErrorSettings.SetAsRead == true || finalizeLogic == FinalizeLogic.MoveToMailFolder || finalizeLogic == FinalizeLogic.Delete || finalizeLogic == FinalizeLogic.DeletePermanently || finalizeLogic == FinalizeLogic.DeleteAfterProcessing || finalizeLogic == FinalizeLogic.DeleteAfterProcessingPermanently))
                {
                    currFolder = GetFolderInfo(docProcess.SrcMailFolder);
                    msgInfo = currFolder.EnumerateMessages().First(p => p.EntryIdString.Equals(docProcess.UniqueUri));
                }

                // && binds tighter than ||. Delete and DeletePermanently always delete the message,
                // while the DeleteAfterProcessing variants delete it only when processing succeeded.
                if (finalizeLogic == FinalizeLogic.Delete || finalizeLogic == FinalizeLogic.DeletePermanently || (finalizeLogic == FinalizeLogic.DeleteAfterProcessing || finalizeLogic == FinalizeLogic.DeleteAfterProcessingPermanently) && !isError)
                {
                    progress.Report(new ProgressMessage("Deleting message", processId));
                    currFolder.DeleteChildItem(msgInfo.EntryId);
                    // The flag tells later steps that the source message no longer exists.
                    docProcess.ObjectDeleted = true;
                }
                else
                {
                    if (!isError && compSettings.SetAsRead)
                    {
                        progress.Report(new ProgressMessage("Marking message as read (Processed)", processId));
                        MapiMessage message = client.ExtractMessage(msgInfo);
                        // The read flag is applied by removing the stored item and adding back the
                        // flagged copy, so the message gets a new entry in the same folder, which
                        // the steps after this one work on. This happens only when the flag is not
                        // already set.
                        if ((message.Flags & MapiMessageFlags.MSGFLAG_READ) != MapiMessageFlags.MSGFLAG_READ)
                        {
                            currFolder.DeleteChildItem(msgInfo.EntryId);
                            message.SetMessageFlags(MapiMessageFlags.MSGFLAG_READ);
                            docProcess.UniqueUri = currFolder.AddMessage(message);
                            msgInfo = currFolder.EnumerateMessages().First(p => p.EntryIdString.Equals(docProcess.UniqueUri));
                        }
                    }

                    // Unlike the success path, a failure here is recorded on the document and
                    // marked as a completion error instead of being thrown.
                    if (isError && compSettings.SetAsRead)
                    {
                        //Mark message as processed despite an error would have occured
                        try
                        {
                            progress.Report(new ProgressMessage("Marking message as read (Error)", processId));
                            MapiMessage message = client.ExtractMessage(msgInfo);
                            if ((message.Flags & MapiMessageFlags.MSGFLAG_READ) != MapiMessageFlags.MSGFLAG_READ)
                            {
                                currFolder.DeleteChildItem(msgInfo.EntryId);
                                message.SetMessageFlags(MapiMessageFlags.MSGFLAG_READ);
                                docProcess.UniqueUri = currFolder.AddMessage(message);
                                msgInfo = currFolder.EnumerateMessages().First(p => p.EntryIdString.Equals(docProcess.UniqueUri));
                            }
                        }
                        catch (Exception ex)
                        {
                            isCompError = true;
                            docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                        }
                    }

                    // Both branches use MailFolderTargetPath; on error with a workflow,
                    // compSettings is already the error configuration, so the target comes from
                    // it.
                    if (finalizeLogic == FinalizeLogic.MoveToMailFolder)
                    {
                        //move email to target folder
                        try
                        {
                            if (isError)
                            {
                                progress.Report(new ProgressMessage("Moving message to error mail folder: " + compSettings.MailFolderTargetPath, processId));
                                docProcess.DestMailFolder = compSettings.MailFolderTargetPath;
                            }
                            else
                            {
                                progress.Report(new ProgressMessage("Moving message to processed mail folder: " + compSettings.MailFolderTargetPath, processId));
                                docProcess.DestMailFolder = compSettings.MailFolderTargetPath;
                            }
                            FolderInfo targetFolder = GetFolderInfo(docProcess.DestMailFolder);
                            client.MoveItem(msgInfo, targetFolder);
                        }
                        catch (Exception ex)
                        {
                            if (isError)
                            {
                                isCompError = true;
                                docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error moving message to error mailfolder '" + compSettings.MailFolderTargetPath + "'. Message: " + ex.Message)));
                            }
                            else
                            {
                                // On the success path a move failure is thrown, so this method
                                // does not reach the notification, statistics logging or
                                // working-folder cleanup below.
                                throw new MoveObjectFailedException("Error moving message to mailfolder '" + compSettings.MailFolderTargetPath + "'. Message: " + ex.Message);
                            }
                        }
                    }
                }
            }
            // The non-short-circuit | evaluates both flags and gives the same result as ||.
            if (isError | isCompError)
            {
                try
                {
                    // A notification failure is recorded on the document rather than thrown, so
                    // statistics are still logged.
                    SendNotificationMailsError(docProcess);
                }
                catch (Exception ex)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    isCompError = true;
                }
            }
            // ProcessStates.Processed is passed for both successful and failed objects; the error
            // details travel in docProcess's exceptions and processResult.
            ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings, "", ProcessStates.Processed, false, processResult);

            // The message working folder is removed last; the test flag and the IsNoDeletion
            // setting both affect what is deleted.
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Resolves a "/"-separated path from the root, one level per segment. Child display names
        /// are compared with "/" replaced by "§§§", matching the names PopulateFoldersList stores.
        /// For example, "Inbox/Orders" walks root, Inbox, Orders. A missing segment throws.
        /// </summary>
        private FolderInfo GetFolderInfo(string folderPath)
        {
            string[] folders = folderPath.Split('/');
            FolderInfo currFolder = client.RootFolder;
            for (int i = 0; i < folders.Count(); i++)
            {
                FolderInfo subFolder = currFolder.GetSubFolders().FirstOrDefault(p => p.DisplayName.Replace("/", "§§§").Equals(folders[i]));
                if (subFolder == null)
                {
                    throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                }
                if (i == folders.Count() - 1)
                {
                    return subFolder;
                }
                currFolder = subFolder;
            }
            // Split always yields at least one element, so the loop returns or throws before this
            // line is reached.
            return null;
        }

        /// <summary>
        /// Disposes the storage and swallows any exception, including the one raised when client is
        /// null.
        /// </summary>
        public override void Disconnect()
         {
            try
            { 
                client.Dispose();
            }
            catch (Exception ex)
            {
                //ignore exceptions while disposing
            }
        }

        /// <summary>
        /// Builds the folder tree below folderInfo as MailFolder entries. It does not descend into
        /// folders with the listed system names (compared ignoring case, Outbox included). A child
        /// is added before its own name is checked, so a listed folder can still appear while its
        /// subfolders do not; Import applies its own name filter to the top-level entries as well.
        /// </summary>
        private void PopulateFoldersList(FolderInfo folderInfo, List<MailFolder> currFolders)
        {
            try
            {
                if (!folderInfo.DisplayName.Equals("Conversation Action Settings", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Quick Step Settings", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Contacts", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("News Feed", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Notes", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Outbox", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Suggested Contacts", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Sync Issues", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Tasks", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Yammer Root", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Conversation History", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Conversation Action Settings", StringComparison.OrdinalIgnoreCase)
                    && !folderInfo.DisplayName.Equals("Calendar", StringComparison.OrdinalIgnoreCase))
                {
                    if (folderInfo.HasSubFolders)
                    {
                        foreach (FolderInfo childFolder in folderInfo.GetSubFolders())
                        {
                            //add the child folder
                            MailFolder mailFolder = new MailFolder(childFolder.DisplayName.Replace("/", "§§§"), "");
                            // The "/" in a display name is stored as "§§§" so the name can be
                            // joined into "/"-separated paths without adding a level.
                            currFolders.Add(mailFolder);
                            //recursively add the child folder's sub folders
                            PopulateFoldersList(childFolder, mailFolder.SubFolders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
