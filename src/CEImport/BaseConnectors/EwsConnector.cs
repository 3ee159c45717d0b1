/*
 * Pulls mail from an Exchange mailbox over EWS and feeds it into the import pipeline. A test run
 * gives a preview: the folder tree, checks on the folders that rules name, and optional rule
 * matching in a scratch folder. A real run logs each message, downloads it, stores its attachments
 * and then either matches rules at once or queues the message. Import lists message infos per
 * configured folder, filters and caps them and handles them one by one; ProcessRuleMatchingEws and
 * FinalizeProcess carry a single process further, and the manual-action methods move, delete or
 * download one message on demand. All server traffic goes through the shared client field, which
 * InitializeClient creates and the retry helpers dispose and recreate after a failed call, so a
 * helper may leave a different instance in the field than the one it started with. Folder paths
 * are resolved segment by segment from the root URI by GetFolderUri, and nested folders seen
 * during Import are kept for RemoveEmptyParentFolders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Tools.Search;
using CEActMailNotification;
using CECommon;
using CECommon.Structures;
using CEImport.Exceptions;
using CEImport.Settings;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.IO.Compression;
using CECommon.Interfaces;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO;
using Azure.Core;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Every EWS call in this connector goes through the client field rather than a local instance,
    /// because the retry helpers below dispose and replace that field when a call fails. A caller
    /// that keeps its own reference across a helper call can end up using a disposed client.
    /// </summary>
    public class EwsConnector : BaseMailConnector
    {
        /// <summary>
        /// Set by InitializeClient on each connect or reconnect and disposed by Disconnect, which
        /// does not clear it. The manual-action methods and DownloadMessage create a fresh instance
        /// on entry, while FinalizeProcess connects only when the field is still null and otherwise
        /// reuses whatever instance it finds.
        /// </summary>
        private IEWSClient client;

        public EwsConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct) : base(imp, isTest, progress, ct)
        {
            // ServicePointManager is process-wide, so this validation callback applies to every
            // HTTPS connection it governs in the process, not just this connector. Each
            // construction adds another subscription of the same static handler, and all of them
            // return the same answer.
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationHandler;
        }

        /// <summary>
        /// Maps a folder URI to its slash-separated path, for folders whose messages were handled
        /// during Import and whose path has more than one segment, whether configured that way or
        /// reached by recursive listing. Keying by URI keeps each folder once.
        /// RemoveEmptyParentFolders reads this map after the run to delete folders that ended up
        /// empty.
        /// </summary>
        private Dictionary<string, string> removableMailfolderUriList = new Dictionary<string, string>();

        /// <summary>
        /// Runs one polling pass for a single user of the account. The order matters: connect, read
        /// mailbox info, verify folders in a test run, build the date and read-state query, collect
        /// message infos from every configured folder, drop already processed ids, cap the count,
        /// then handle each message. In real runs the finally block finalizes the account on every
        /// exit path, including early returns and rethrown errors.
        /// </summary>
        public override void Import(BaseAccountSettings account, int userIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
        {
            // Cleared on each call so the cleanup map holds only folders seen in this pass.
            removableMailfolderUriList.Clear();

            ExchangeMessageInfo msgInfo;

            // The header names the mailbox when one is set and falls back to the user name; for
            // example, an empty Mailbox with user name 'svc' prints 'svc'.
            progress.Report(new ProgressMessage($"***** Connecting to mailbox: {(string.IsNullOrEmpty(account.MailAccountUsers[userIndex].Mailbox) ? account.MailAccountUsers[userIndex].UserName : account.MailAccountUsers[userIndex].Mailbox)} *****"));

            // Windows authentication is checked first and wins whatever ExchangeAuthType says. The
            // client credentials flow has no user password, so its message names the mailbox
            // instead of a user.
            if (account.MailAccountUsers[userIndex].IsWindowsAuthentication)
            {
                progress.Report(new ProgressMessage($"Logging in with default credentials"));
            }
            else if (account.ExchangeAuthType != ExchangeAuthTypes.ClientCredentialsFlow)
            {
                progress.Report(new ProgressMessage($"Logging in with username: {account.MailAccountUsers[userIndex].UserName}"));
            }
            else
            {
                progress.Report(new ProgressMessage($"Logging into mailbox: {account.MailAccountUsers[userIndex].Mailbox}"));
            }
            // Three nested tries. The innermost separates connection failures, the middle one
            // turns cancellation and general errors into reports, and the outer try/finally makes
            // sure FinalizeAccountProcess runs in real runs.
            try
            {
                try
                {
                    try
                    {
                        // A cancellation disposes the client and propagates to the cancellation
                        // handler below. Any other failure is rewrapped as a plain Exception
                        // carrying only the message, and the general handler at the end reports it
                        // as an account error.
                        client = InitializeClient(userIndex, account);
                    }
                    catch (OperationCanceledException)
                    {
                        Disconnect();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Error creating EWSClient, please make sure the mailserver can be reached. Message: {ex.Message}");
                    }

                    // A stop requested while connecting ends the pass with a warning instead of an
                    // exception, so no error mail is sent.
                    if (ct.IsCancellationRequested)
                    {
                        progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Warning));
                        return;
                    }
                    ExchangeMailboxInfo mailboxInfo = null;
                    try
                    {
                        // In a test run a failure is rethrown so the general handler marks the
                        // test result as failed. In a real run it is reported and the pass ends
                        // without touching any message, though the finally block still runs.
                        mailboxInfo = GetMailboxInfo(userIndex, account);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (IsTest)
                        {
                            throw;
                        }
                        else
                        {
                            progress.Report(new ProgressMessage($"Error loading mailbox info: {ex.Message}", ex, false, 0));
                            return;
                        }
                    }

                    // Test runs first publish the folder tree as a progress object, then try to
                    // resolve every folder named by a rule, so a missing folder shows up before
                    // any message is checked.
                    if (IsTest)
                    {
                        progress.Report(new ProgressMessage("Loading mail folders list"));
                        List<MailFolder> mailFolders = PopulateFoldersList(userIndex, account, mailboxInfo);
                        progress.Report(new ProgressMessage()
                        {
                            Object = mailFolders
                        });

                        string ruleMatchingFolderName = null;

                        // Each pair holds a folder path as key, and its value is printed as the
                        // rule name in the report below; Distinct on the keys checks a shared
                        // folder once.
                        var ruleFolders = account.GetStoredMailFolders(account, true);

                        try
                        {
                            foreach (string ruleMatchingFolder in ruleFolders.Select(p => p.Key).Distinct())
                            {
                                progress.Report(new ProgressMessage($"Checking rule folder {ruleMatchingFolder}"));
                                if (ruleMatchingFolder.Equals(MailFolder.DefaultFolder))
                                {
                                    var inboxUri = mailboxInfo.InboxUri;
                                }
                                else
                                {
                                    // With createFolderIfNotExists false, GetFolderUri throws as
                                    // soon as a path segment and all its aliases are missing. That
                                    // exception is what sends control to the diagnostic catch
                                    // below. The resolved URI and name are not kept.
                                    GetFolderUri(ruleMatchingFolder, mailboxInfo.RootUri, account.MailFolderAliases, out ruleMatchingFolderName, false);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // This branch only produces diagnostics. It collects the full paths of
                            // all listed folders, then reports every rule folder whose first
                            // segment matches none of them, ignoring case: for 'Orders/Done', a
                            // report appears when no listed path equals 'Orders'. The caught
                            // exception is then rethrown, so the test still fails through the
                            // general handler.
                            List<string> existingMailfolderList = new List<string>();
                            foreach (MailFolder mailFolder in mailFolders)
                            {
                                existingMailfolderList.AddRange(mailFolder.FullPathString(""));
                            }

                            var ruleMailfolders = ruleFolders.Select(p => p.Key).Distinct();
                            foreach (var ruleMailFolder in ruleMailfolders)
                            {
                                if (!existingMailfolderList.Any(p => p.Equals(ruleMailFolder.Split('/')[0], StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    // This second listing is filtered to the missing folder's key
                                    // and gives one report per stored pair, so a folder used by
                                    // two rules produces two lines.
                                    foreach (var folder in account.GetStoredMailFolders(account, false).Where(p => p.Key.Equals(ruleMailFolder)))
                                    {
                                        progress.Report(new ProgressMessage($"Rule folder '{folder.Key}' does not exist. Rule '{folder.Value}'"));
                                    }
                                }
                            }

                            throw;
                        }
                    }

                    // Caught by the cancellation handler near the end of Import, which reports the
                    // stop and returns.
                    ct.ThrowIfCancellationRequested();

                    progress.Report(new ProgressMessage("Retrieving mails..."));

                    // The query always has MaxDateReceived as its lower bound. The upper bound is
                    // added only when MaxDateReceivedTo falls in year 2050 or earlier, so a value
                    // in 2099 leaves the range open. With ImportUnreadOnly, messages carrying the
                    // Seen flag are excluded.
                    ExchangeQueryBuilder searchQueryBuilder = new ExchangeQueryBuilder();
                    searchQueryBuilder.InternalDate.Since(account.MaxDateReceived);
                    if(account.MaxDateReceivedTo.Year <= 2050)
                    {
                        searchQueryBuilder.InternalDate.Before(account.MaxDateReceivedTo);
                    }              
                    if (account.ImportUnreadOnly)
                    {
                        searchQueryBuilder.HasNoFlags(ExchangeMessageFlag.Seen);
                    }
                    MailQuery searchQuery = searchQueryBuilder.GetQuery();

                    // Each entry pairs the listing info with the folder name and URI it came from;
                    // these later feed ParentMailFolder and the cleanup map.
                    List<ExchangeMessageInfoExt> exchMessageInfos = new List<ExchangeMessageInfoExt>();

                    // Stops one folder from being listed twice when two configured entries resolve
                    // to the same URI, for example 'Default' and the inbox's own path. Only the
                    // URIs of configured folders are recorded, not subfolders reached by
                    // recursion.
                    List<string> searchedFolderUris = new List<string>();

                    // With no configured folders only the inbox is read, labelled 'Inbox', and it
                    // is listed recursively when ImportRecursive is set.
                    if (!account.MailFolders.Any())
                    {
                        exchMessageInfos = ListMessages(userIndex, account, mailboxInfo.InboxUri, "Inbox", searchQuery, account.ImportRecursive);
                    }
                    else
                    {
                        // A configured folder that cannot be resolved throws here. That aborts the
                        // whole pass through the general handler rather than skipping the folder.
                        string folderUri = "";
                        foreach (string mailFolder in account.MailFolders)
                        {
                            string mailFolderName = null;
                            progress.Report(new ProgressMessage($"Checking folder {mailFolder}"));
                            if (mailFolder.Equals(MailFolder.DefaultFolder))
                            {
                                folderUri = mailboxInfo.InboxUri;
                                mailFolderName = "Default";
                            }
                            else
                            {
                                folderUri = GetFolderUri(mailFolder, mailboxInfo.RootUri, account.MailFolderAliases, out mailFolderName, false);
                            }

                            // Results are appended, so messages from different folders keep their
                            // own folder labels in one list.
                            if (!searchedFolderUris.Contains(folderUri))
                            {
                                exchMessageInfos.AddRange(ListMessages(userIndex, account, folderUri, mailFolderName, searchQuery, account.ImportRecursive));
                                searchedFolderUris.Add(folderUri);
                            }
                        }
                    }

                    // All listed MessageIds go to the database check in one call and the returned
                    // ids are removed, so already processed messages do not count toward the cap
                    // below.
                    if (account.IgnorePreviouslyProcessed)
                    {
                        var reportDataHandler = new ReportDataHandler(null, progress, ct);

                        var ignoreIds = reportDataHandler.FilterObjectsList(exchMessageInfos.Select(p => p.Info.MessageId).ToList(), BaseImporter.BaseSettings.DataBaseSettings);

                        exchMessageInfos = exchMessageInfos.Where(p => !ignoreIds.Contains(p.Info.MessageId)).ToList();
                    }

                    // The reported count is the full list; the cap is applied afterwards. A zero
                    // or negative MaxImportsPerPolling means no cap. For example, 120 listed
                    // messages with a cap of 50 handle the first 50 in list order.
                    int msgInfosCount = exchMessageInfos.Count;
                    progress.Report(new ProgressMessage($"Mail count: {msgInfosCount}"));

                    if (account.MaxImportsPerPolling > 0)
                    {
                        msgInfosCount = Math.Min(msgInfosCount, account.MaxImportsPerPolling);
                    }

                    // Set before any message is handled; a failing message in a test run
                    // overwrites it with a Failed text.
                    account.MailAccountUsers[userIndex].TestResult = "Success";

                    progress.Report(new ProgressMessage()
                    {
                        Object = account.MailAccountUsers[userIndex]
                    });

                    if (msgInfosCount > 0)
                    {
                        progress.Report(new ProgressMessage($"Checking first {msgInfosCount} messages..."));
                        // The bound is read again on every iteration, because a message already in
                        // progress elsewhere raises msgInfosCount by one further down.
                        for (int i = 0; i <= msgInfosCount - 1; i++)
                        {
                            // In a real run a failed memory check ends the pass quietly; the
                            // finally block still finalizes the account.
                            if (!IsTest && !BaseImporter.CheckMemoryValid())
                            {
                                return;
                            }

                            if (ct.IsCancellationRequested)
                            {
                                progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Warning));
                                return;
                            }

                            // This throw sits outside the per-message try, so it ends the loop and
                            // reaches the general handler at the end of Import, which reports it
                            // and sends the error mail.
                            if (!IsTest && BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume() == false)
                            {
                                throw new OutOfVolumeException();
                            }

                            // Filled first from the cheap listing data; body, priority and
                            // attachments are added only after the full message is downloaded.
                            ImportInfo info = new ImportInfo(ImportObjectTypes.MailMessage);
                            BaseDocumentProcess docProcess = null;

                            try
                            {
                                msgInfo = exchMessageInfos[i].Info;

                                DateTime downloadStart = DateTime.Now;
                                DateTime downloadEnd = DateTime.Now;
                                MailMessage mailMessage = null;

                                string recipient = "";
                                // Addresses are joined with '|': two To entries A and B give
                                // 'A|B', and an empty list gives an empty string.
                                for (int j = 0; j < msgInfo.To.Count; j++)
                                {
                                    recipient = recipient + (recipient.Equals("") ? "" : "|") + msgInfo.To[j].ToString();
                                }
                                info.To = recipient;
                                recipient = "";
                                for (int j = 0; j < msgInfo.CC.Count; j++)
                                {
                                    recipient = recipient + (recipient.Equals("") ? "" : "|") + msgInfo.CC[j].ToString();
                                }
                                info.Cc = recipient;

                                // Converted to local time before it is stored.
                                info.DateReceived = msgInfo.Date.ToLocalTime();
                                info.Subject = msgInfo.Subject != null ? msgInfo.Subject : "";
                                info.MessageID = msgInfo.MessageId;
                                info.UniqueUri = msgInfo.UniqueUri;
                                info.ParentMailFolder = exchMessageInfos[i].MailFolder;
                                info.User = account.MailAccountUsers[userIndex].DescriptionFilled;
                                info.From = msgInfo.From != null ? msgInfo.From.ToString() : "";
                                info.Size = msgInfo.Size;
                                // Size divided by 1000, formatted with two decimals in the current
                                // culture; for example, 15360 gives '15.36kb'.
                                info.SizeString = (info.Size / (double)1000).ToString("f2") + "kb";

                                // The listing can lack a MessageId or sender. The full message is
                                // then fetched early to fill them in, and in a real run it is
                                // reused below so it is not downloaded twice. A message no longer
                                // there is skipped.
                                if (string.IsNullOrEmpty(info.MessageID) || string.IsNullOrEmpty(info.From))
                                {
                                    progress.Report(new ProgressMessage("MessageID is empty, Downloading message " + (i + 1).ToString(), 0, ProgressTypes.Warning));
                                    mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                                    if (mailMessage == null)
                                    {
                                        progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.SubItem));
                                        // Moves on to the next listed message without logging
                                        // anything for this one.
                                        continue;
                                    }
                                    info.From = mailMessage.From != null ? mailMessage.From.ToString() : "";
                                    info.MessageID = mailMessage.MessageId;
                                }

                                // In real runs LogInitialObject is called before the download. A
                                // false first item means another process already holds the
                                // message, and the second item is that process's id.
                                if (!IsTest)
                                {
                                    var reportDataHandler = new ReportDataHandler(null, progress, ct);

                                    var checkInfoProcessed = reportDataHandler.LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, info);
                                    if (!checkInfoProcessed.Item1)
                                    {
                                        progress.Report(new ProgressMessage("=== Parsing message " + (i + 1).ToString() + " of " + msgInfosCount.ToString() + " ===", 0, ProgressTypes.SubItem));
                                        progress.Report(new ProgressMessage("MailFolder: " + info.ParentMailFolder, 0, ProgressTypes.SubItem));
                                        progress.Report(new ProgressMessage("[*] Subject: " + info.Subject, 0, ProgressTypes.SubItem));
                                        progress.Report(new ProgressMessage("[*] From: " + info.From, 0, ProgressTypes.SubItem));
                                        progress.Report(new ProgressMessage($"Message is already in progress with ID {checkInfoProcessed.Item2} and will be ignored", 0, ProgressTypes.SubItem));

                                        // A skipped message does not use up a slot: the window
                                        // grows by one, bounded by the list length. With 120
                                        // listed, a cap of 50 and one skip, the loop covers 51
                                        // entries.
                                        msgInfosCount = Math.Min(exchMessageInfos.Count, msgInfosCount + 1);

                                        continue;
                                    }
                                }

                                progress.Report(new ProgressMessage("=== Parsing message " + (i + 1).ToString() + " of " + msgInfosCount.ToString() + " ===", 0, ProgressTypes.SubItem));
                                progress.Report(new ProgressMessage("MailFolder: " + info.ParentMailFolder, 0));

                                // Records the folder of a nested path for the empty-folder
                                // cleanup, in test runs as well. ContainsKey keeps Dictionary.Add
                                // from throwing on the second message from the same folder.
                                if (!removableMailfolderUriList.ContainsKey(exchMessageInfos[i].MailFolderUri) && exchMessageInfos[i].MailFolder.Contains('/'))
                                {
                                    removableMailfolderUriList.Add(exchMessageInfos[i].MailFolderUri, exchMessageInfos[i].MailFolder);
                                }

                                // In real runs subject logging follows the logging settings; test
                                // runs always show it.
                                if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoSubject)
                                {
                                    progress.Report(new ProgressMessage("[*] Subject: " + info.Subject, 0));
                                }

                                // Test runs never log to the database. Without includeRuleMatching
                                // only the listing data is reported. With it, the message is
                                // downloaded, its attachments go to a timestamped scratch folder
                                // under testWrkFolder, rules are matched, and the scratch folder
                                // is removed afterwards.
                                if (IsTest)
                                {
                                    docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex]);
                                    if (includeRuleMatching)
                                    {
                                        progress.Report(new ProgressMessage("Downloading message " + (i + 1).ToString(), 0, ProgressTypes.Warning));
                                        // The message is downloaded here even when the early fetch
                                        // above already loaded it.
                                        mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                                        if (mailMessage == null)
                                        {
                                            progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.SubItem));
                                            continue;
                                        }
                                        info.From = mailMessage.From != null ? mailMessage.From.ToString() : "";
                                        progress.Report(new ProgressMessage("[*] From: " + info.From, 0));

                                        docProcess.CurrentMessage = mailMessage;
                                        docProcess.UniqueUri = msgInfo.UniqueUri;
                                        docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), i.ToString());

                                        StoreAttachments(mailMessage, info, docProcess, account.AttachmentType);
                                        info.Body = mailMessage.Body;
                                        info.BodyHtml = mailMessage.HtmlBody;
                                        info.Subject = mailMessage.Subject != null ? mailMessage.Subject : "";

                                        info.Priority = mailMessage.Priority;
                                        info.CurrentMailMessage = mailMessage;

                                        progress.Report(new ProgressMessage("Performing rule matching..."));

                                        // Returns the matched rule steps and the matched
                                        // container. IsNoDeletion counts as false when
                                        // BaseSettings is null.
                                        var docProcessExecutionBlock = docProcess.GetDocProcessExecutionBlock(info, account, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);

                                        var listStep = docProcessExecutionBlock.Item1;
                                        var containerSettings = docProcessExecutionBlock.Item2;

                                        // The full message is detached from the info before the
                                        // info is published as a progress object.
                                        info.CurrentMailMessage = null;
                                        progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));

                                        info.MatchedRules = listStep;
                                        info.MatchedContainer = containerSettings;
                                        progress.Report(new ProgressMessage("Message matched to: " + string.Join("; ", info.MatchedContainer?.Name)));

                                        // Deletes the scratch folder created above, recursively. A
                                        // failure here is handled as a message error and sets the
                                        // test result to Failed.
                                        Directory.Delete(docProcess.AccountTempFolder, true);
                                    }

                                    progress.Report(new ProgressMessage()
                                    {
                                        Object = info
                                    });
                                }
                                else
                                {
                                    if (!removableMailfolderUriList.ContainsKey(exchMessageInfos[i].MailFolderUri) && exchMessageInfos[i].MailFolder.Contains('/'))
                                    {
                                        removableMailfolderUriList.Add(exchMessageInfos[i].MailFolderUri, exchMessageInfos[i].MailFolder);
                                    }

                                    // Builds the real-run process. Both start times are set to
                                    // now; if the download fails they are moved back to the
                                    // download start.
                                    docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings)
                                    {
                                        AccountSettings = account,
                                        StartDownloadTime = DateTime.Now,
                                        StartProcessTime = DateTime.Now
                                    };

                                    try
                                    {
                                        // Reuses the message fetched early when MessageId or
                                        // sender was missing.
                                        if (mailMessage == null)
                                        {
                                            mailMessage = FetchMessage(userIndex, account, msgInfo, i);
                                        }

                                        // Null means FetchMessage got ErrorItemNotFound, so the
                                        // message left the folder after it was listed.
                                        if (mailMessage == null)
                                        {
                                            progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.SubItem));
                                            continue;
                                        }

                                        info.From = mailMessage.From != null ? mailMessage.From.ToString() : "";
                                        info.Subject = mailMessage.Subject != null ? mailMessage.Subject : "";
                                        info.CurrentMailMessage = mailMessage;

                                        if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoFrom)
                                        {
                                            progress.Report(new ProgressMessage("From: " + info.From, 0));
                                        }

                                        // This throw sits inside the download try, so the download
                                        // error branch below handles it and the loop continues.
                                        // The license check at the start of a following message
                                        // then ends the loop.
                                        if (BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume() == false)
                                        {
                                            throw new OutOfVolumeException();
                                        }

                                        // Marks the end of the download only on success; otherwise
                                        // downloadEnd keeps the value taken before the listing
                                        // fields were read.
                                        downloadEnd = DateTime.Now;
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed download is logged as an initial process with
                                        // MessageDownloadError, optionally followed by an alert
                                        // mail. The loop then moves on to the next message instead
                                        // of failing the pass.
                                        docProcess.InitProcessNote = "Error downloading message: " + msgInfo.UniqueUri + " - Error: " + ex.Message + Environment.NewLine + ex.StackTrace;
                                        progress.Report(new ProgressMessage(docProcess.InitProcessNote, 0));

                                        if (!IsTest)
                                        {
                                            docProcess.StartProcessTime = downloadStart;
                                            docProcess.StartDownloadTime = downloadStart;

                                            docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error downloading email with index" + i.ToString() + " Error: " + ex.Message + Environment.NewLine + ex.StackTrace)));
                                            docProcess.AccountSettings = account;
                                            docProcess.InitProcessAction = InitProcessActions.MessageDownloadError;
                                            this.ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings.DataBaseSettings, info, docProcess, false, false);

                                            if (CEBaseSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                            {
                                                BaseImporter.SendGlobalErrorMailOther(null, docProcess, account);
                                            }
                                        }
                                        continue;
                                    }

                                    // The working folder goes under the configured temp folder and
                                    // is named from the account name with spaces removed plus the
                                    // message index. For example, account 'Sales Box' with index 3
                                    // gives the parts 'SalesBox' and '3'.
                                    docProcess.CurrentMessage = mailMessage;
                                    docProcess.UniqueUri = msgInfo.UniqueUri;
                                    docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), i.ToString());

                                    StoreAttachments(mailMessage, info, docProcess, account.AttachmentType);

                                    info.Priority = mailMessage.Priority;
                                    info.Body = mailMessage.Body;
                                    info.BodyHtml = mailMessage.HtmlBody;
                                    info.Subject = mailMessage.Subject != null ? mailMessage.Subject : "";

                                    docProcess.SrcMailFolder = info.ParentMailFolder;
                                    docProcess.Info = info;
                                    docProcess.EndDownloadTime = downloadEnd;

                                    // Short label for the process, for example '[FROM] Sender -
                                    // [SUBJECT] Hello'.
                                    docProcess.ProcessTagDescription = $"[FROM] {docProcess.Info.From ?? ""} - [SUBJECT] {docProcess.Info.Subject ?? ""}";

                                    // With IsProcessPendingRuleMatching the rules are matched now;
                                    // otherwise the process is passed to StoreRuleMatchPending
                                    // instead of being matched in this loop.
                                    if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                                    {
                                        progress.Report(new ProgressMessage("Performing rule matching..."));

                                        // Callback for ProcessRuleMatching. When it runs with a
                                        // selected workflow, it moves the message into the
                                        // workflow's processing folder unless that path is empty
                                        // or the default folder. It then records the processed and
                                        // error target paths in MailFolderCollection. First throws
                                        // when the workflow has no activity with
                                        // CompletionProcessedSettings.
                                        Action moveMessageToProcessing = () =>
                                        {
                                            var workflow = docProcess.SelectedWorkflow;
                                            if (workflow != null)
                                            {
                                                if (!string.IsNullOrWhiteSpace(workflow.MailFolderProcessingPath) && !workflow.MailFolderProcessingPath.Equals(MailFolder.DefaultFolder))
                                                {
                                                    MoveMessageToProcessingFolder(userIndex, account, msgInfo, workflow.MailFolderProcessingPath, docProcess);
                                                }

                                                docProcess.MailFolderCollection =
                                                    new List<string>()
                                                    {
                                                        (workflow.Activities.First(p => p.ActivitySettings is CompletionProcessedSettings).ActivitySettings as CompletionProcessedSettings).MailFolderTargetPath,
                                                        workflow.CompletionErrorSettings.MailFolderTargetPath ,
                                                    };
                                            }
                                        };

                                        // A false result ends the whole pass, not just this
                                        // message; the finally block still finalizes the account.
                                        if (!ProcessRuleMatching(docProcess, false, moveMessageToProcessing)) return;
                                    }
                                    else
                                    {
                                        StoreRuleMatchPending(docProcess, this);
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation and aggregate errors skip the per-message handling
                                // and reach the outer handlers, which end the pass.
                                throw;
                            }
                            catch (AggregateException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // In a test run one failing message marks the test as failed, and
                                // the loop continues with the next message.
                                if (IsTest)
                                {
                                    account.MailAccountUsers[userIndex].TestResult = $"Failed: {ex.Message}";
                                    progress.Report(new ProgressMessage()
                                    {
                                        Object = account.MailAccountUsers[userIndex]
                                    });
                                    progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                                }
                                else
                                {
                                    // Matched on the message text, so any exception type that
                                    // carries this text is counted.
                                    if (ex.Message.Contains("Insufficient memory"))
                                    {
                                        BaseImporter.OutOfMemoryExceptionCounter++;
                                    }
                                    progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex, null, false));
                                    // If the selected workflow asks for messages to be set as
                                    // read, this message is marked read. Any failure here,
                                    // including a process without a selected workflow, is ignored,
                                    // so the error mail below still goes out.
                                    try
                                    {
                                        if (docProcess != null)
                                        {
                                            if(docProcess.SelectedWorkflow.ActiveCompletionSettings.SetAsRead)
                                            {
                                                progress.Report(new ProgressMessage($"Attempting to set message as read", 0));
                                                client.SetReadFlag(exchMessageInfos[i].Info.UniqueUri, true);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                    // A process built only to carry the info and the exception
                                    // into the error mail; it is neither logged nor finalized
                                    // here.
                                    BaseDocumentProcess fakeProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings) { Info = info };
                                    fakeProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                                    fakeProcess.AccountSettings = account;
                                    BaseImporter.SendGlobalErrorMailOther(ex, fakeProcess, account);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    progress.Report(new ProgressMessage($"Rule matching was cancelled."));
                    return;
                }
                catch (AggregateException ex)
                {
                    // Only an aggregate that wraps a cancellation counts as a stop; any other
                    // aggregate leaves Import after the finally block.
                    if (!(ex.InnerException is OperationCanceledException))
                    {
                        throw;
                    }
                    progress.Report(new ProgressMessage($"Rule matching was cancelled."));
                    return;
                }
                catch (Exception ex)
                {
                    if (IsTest)
                    {
                        account.MailAccountUsers[userIndex].TestResult = $"Failed: {ex.Message}";
                        progress.Report(new ProgressMessage()
                        {
                            Object = account.MailAccountUsers[userIndex]
                        });

                        progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                    }
                    else
                    {
                        progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex, null, false));

                        BaseDocumentProcess fakeProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings);
                        fakeProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                        fakeProcess.AccountSettings = account;
                        BaseImporter.SendGlobalErrorMailOther(ex, fakeProcess, account);
                    }
                }
            }
            finally
            {
                // Test runs skip account finalization.
                if (!IsTest)
                {
                    FinalizeAccountProcess();
                }
            }
        }

        public override bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors)
        {
            return ProcessRuleMatchingEws(docProcess, handleErrors);
        }

        /// <summary>
        /// Matches rules for one prepared process and runs it, returning true only after
        /// ProcessMessage completes. With handleErrors false every exception propagates. With it
        /// true, a cancellation rolls the process back and returns false, and OutOfVolumeException
        /// still propagates. Other errors finalize the process as failed, send the error mail and
        /// return false.
        /// </summary>
        public bool ProcessRuleMatchingEws(BaseDocumentProcess docProcess, bool handleErrors)
        {
            BaseAccountSettings account = docProcess.AccountSettings;
            try
            {
                docProcess.StartRuleMatchTime = DateTime.Now;

                var docProcessExecutionBlock = docProcess.GetDocProcessExecutionBlock(docProcess.Info, account, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);

                var listStep = docProcessExecutionBlock.Item1;
                var containerSettings = docProcessExecutionBlock.Item2;

                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = listStep;
                docProcess.Info.MatchedContainer = containerSettings;

                // A matched workflow that needs an unreachable component is rolled back rather
                // than failed, so the message is picked up again at the next polling.
                if (containerSettings != null && BaseImporter.UnprocessableWorkflowIds.Contains(containerSettings.Id))
                {
                    RollBackProcess(docProcess);
                    progress.Report(new ProgressMessage("Workflow requires a component currently not reachable and will be ignored and reprocessed next polling"));
                    return false;
                }

                // SelectedWorkflow changes only when the container's settings are a Workflow.
                Workflow workflow = containerSettings.ActivitySettings as Workflow;
                if (workflow != null)
                {
                    docProcess.SelectedWorkflow = workflow;
                }

                docProcess.SetDocProcessRules(account, listStep, containerSettings);
                docProcess.AccountSettings = CECommon.ObjectCopier.Clone(docProcess.AccountSettings);
                docProcess.EndRuleMatchTime = DateTime.Now;

                ProcessMessage(docProcess, docProcess.Info);

                return true;
            }
            catch (OperationCanceledException)
            {
                if (!handleErrors)
                {
                    throw;
                }

                progress.Report(new ProgressMessage($"Rule matching was cancelled."));

                // On cancellation the process is rolled back instead of finalized, and false is
                // returned.
                this.RollBackProcess(docProcess, true);
                
                return false;
            }
            catch (AggregateException e)
            {
                if (!handleErrors)
                {
                    throw;
                }

                if (!(e.InnerException is OperationCanceledException))
                {
                    throw;
                }

                progress.Report(new ProgressMessage($"Rule matching was cancelled."));

                this.RollBackProcess(docProcess, true);
                
                return false;
            }
            catch (Exception ex)
            {
                if (!handleErrors)
                {
                    throw;
                }

                // Running out of license volume is never absorbed here, even with handleErrors
                // set.
                if (ex is OutOfVolumeException)
                {
                    throw;
                }

                if(ex.Message.Contains("Insufficient memory"))
                {
                    BaseImporter.OutOfMemoryExceptionCounter++;
                }
                
                progress.Report(new ProgressMessage($"Error processing account '{account.Name}'. Message: {ex.Message}", ex, null, false));
                
                try
                {
                    if (docProcess != null)
                    {
                        // Marks the message read on the same terms as in Import; failures are
                        // ignored.
                        if(docProcess.SelectedWorkflow.ActiveCompletionSettings.SetAsRead)
                        {
                            progress.Report(new ProgressMessage($"Attempting to set message as read", 0));
                            client.SetReadFlag(docProcess.Info.UniqueUri, true);
                        }
                    }
                }
                catch (Exception)
                { }

                // The generic exception is added only when nothing is recorded yet, so an earlier,
                // more specific entry is not followed by a second one.
                if (docProcess.Exceptions is null || !docProcess.Exceptions.Any())
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                }

                // A process that never got a workflow takes the no-rule finalization. The others
                // go through FinalizeProcess with the error flag, which switches the workflow to
                // its error completion settings.
                if (docProcess.SelectedWorkflow is null)
                {
                    this.FinalizeImportNoRule(docProcess, true);
                }
                else
                {
                    this.FinalizeProcess(docProcess, true);
                }
                
                BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
            }
            return false;
        }

        /// <summary>
        /// Saves one message to fileName. A known uniqueUri is fetched directly; otherwise the
        /// message is searched by MessageId, first in the named folder and then from the root
        /// folder. The extension picks the format: '.msg' is saved as Unicode MSG and '.eml' as
        /// EML. Any other extension writes nothing and returns without error.
        /// </summary>
        public override void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName)
        {
            try
            {
                progress.Report(new ProgressMessage("Connecting to mailserver"));
                client = InitializeClient(userIndex, account);
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
            }

            progress.Report(new ProgressMessage("Searching message in folder: " + folderName));

            var rootFolderUri = GetMailboxInfo(userIndex, account).RootUri;
            string folderUri = null;
            // 'Default' means the inbox; any other name must resolve, or GetFolderUri throws.
            if (folderName.Equals("Default"))
            {
                folderUri = GetMailboxInfo(userIndex, account).InboxUri;
            }
            else
            {
                folderUri = GetFolderUri(folderName, rootFolderUri, account.MailFolderAliases, out folderName, false);
            }

            ExchangeQueryBuilder searchQueryBuilder = new ExchangeQueryBuilder();
            // Adds an equality condition on MessageId to the query builder.
            searchQueryBuilder.MessageId.Equals(messageId);
            
            MailQuery searchQuery = searchQueryBuilder.GetQuery();

            ExchangeMessageInfo exchMessageInfo = null;

            if (!string.IsNullOrWhiteSpace(uniqueUri))
            {
                progress.Report(new ProgressMessage("Saving message"));
                MailMessage msg = client.FetchMessage(uniqueUri);
                switch (Path.GetExtension(fileName).ToLower())
                {
                    case ".msg":
                        msg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                        break;
                    case ".eml":
                        msg.Save(fileName, SaveOptions.DefaultEml);
                        break;
                }
                client.Dispose();
                return;
            }

            client.ListMessages(folderUri);

            if (!string.IsNullOrEmpty(folderUri))
            {
                // Takes the first result, if any, from the named folder.
                exchMessageInfo = client.ListMessages(folderUri, 1, searchQuery, true).FirstOrDefault();
            }

            ct.ThrowIfCancellationRequested();

            // Falls back to the same search, starting from the root folder URI.
            if (exchMessageInfo == null)
            {
                progress.Report(new ProgressMessage("Message not found... Searching all folders"));
                exchMessageInfo = client.ListMessages(rootFolderUri, 1, searchQuery, true).FirstOrDefault();
            }

            if (exchMessageInfo != null)
            {
                progress.Report(new ProgressMessage("Saving message"));
                MailMessage msg = client.FetchMessage(exchMessageInfo.UniqueUri);
                switch (Path.GetExtension(fileName).ToLower())
                {
                    case ".msg":
                        msg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                        break;
                    case ".eml":
                        msg.Save(fileName, SaveOptions.DefaultEml);
                        break;
                }
                client.Dispose();
            }
            else
            {
                client.Dispose();
                throw new Exception("Message cannot be found");
            }
        }

        /// <summary>
        /// Moves one message between folders. Equal source and target names return at once without
        /// connecting. A known uniqueUri is moved directly; otherwise the message is searched by
        /// MessageId in the source folder only. Either way the read flag is cleared before the
        /// move, and the finally block disconnects on every exit.
        /// </summary>
        public override void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName)
        {
            try
            {
                if (folderName.Equals(targetFolderName))
                {
                    return;
                }

                ct.ThrowIfCancellationRequested();
                try
                {
                    progress.Report(new ProgressMessage("Connecting to mailserver"));
                    client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
                }

                var rootFolderUri = GetMailboxInfo(userIndex, account).RootUri;
                // Both source and target must exist, because with createFolderIfNotExists false a
                // missing path throws. The out argument overwrites folderName with the resolved
                // path.
                var folderUri = GetFolderUri(folderName, rootFolderUri, account.MailFolderAliases, out folderName, false);

                string targetMailboxUri = null;

                if (targetFolderName.Equals("Default"))
                {
                    targetMailboxUri = GetMailboxInfo(userIndex, account).InboxUri;
                }
                else
                {
                    targetMailboxUri = GetFolderUri(targetFolderName, rootFolderUri, account.MailFolderAliases, out folderName, false);
                }

                ExchangeMessageInfo exchMessageInfo = null;

                // With a known URI the search is skipped entirely.
                if (!string.IsNullOrWhiteSpace(uniqueUri))
                {
                    // Clears the read flag before the move.
                    client.SetReadFlag(uniqueUri, false);

                    client.MoveItem(uniqueUri, targetMailboxUri);
                    return;
                }

                ExchangeQueryBuilder searchQueryBuilder = new ExchangeQueryBuilder();
                searchQueryBuilder.MessageId.Equals(messageId);

                MailQuery query = searchQueryBuilder.GetQuery();

                progress.Report(new ProgressMessage("Searching message in folder: " + folderName));

                if (!string.IsNullOrEmpty(folderUri))
                {
                    exchMessageInfo = client.ListMessages(folderUri, 1, query, true).FirstOrDefault();
                }

                ct.ThrowIfCancellationRequested();

                if (exchMessageInfo != null)
                {
                    progress.Report(new ProgressMessage("Moving message to folder: " + targetFolderName));
                    client.SetReadFlag(exchMessageInfo.UniqueUri, false);
                    if (targetMailboxUri != null)
                    {
                        client.MoveItem(exchMessageInfo.UniqueUri, targetMailboxUri);
                    }
                    // Disconnect wraps Dispose in its own catch, so the repeated call in finally
                    // does not throw.
                    this.Disconnect();
                }
                else
                {
                    this.Disconnect();
                    throw new Exception("Message cannot be found");
                }
            }
            catch (OperationCanceledException)
            {
                this.Disconnect();
                throw;
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Moves a processed message on demand. Equal, non-null source and target names return at
        /// once, and 'Default' and '&lt;Default&gt;' both mean the inbox. Unless the process was
        /// rolled back, the read flag is set to the workflow's SetAsRead when setReadFlag is true;
        /// a rolled-back message moves back without its flag being changed. With ignoreNotFound, an
        /// ErrorItemNotFound failure returns quietly.
        /// </summary>
        public override void MoveMessageManualAction(BaseDocumentProcess docProcess, BaseAccountSettings account, int userIndex, string messageUri, string folderName, string targetFolderName, int processId, bool ignoreNotFound, bool setReadFlag = true)
        {
            if (folderName != null && folderName.Equals(targetFolderName))
            {
                return;
            }

            try
            {
                try
                {
                    client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
                }

                string targetMailboxUri = null;

                if (targetFolderName.Equals("<Default>") || targetFolderName.Equals("Default"))
                {
                    targetMailboxUri = GetMailboxInfo(userIndex, account).InboxUri;
                }
                else
                {
                    targetMailboxUri = GetFolderUri(targetFolderName, GetMailboxInfo(userIndex, account).RootUri, account.MailFolderAliases, out folderName, false);
                }

                if (docProcess.EntityProcess.ProcessState != ProcessStates.RolledBack)
                {
                    progress?.Report(new ProgressMessage("Moving message to folder: " + targetFolderName, processId));
                    if (setReadFlag)
                    {
                        // Sets the flag to the workflow's value, so SetAsRead false marks the
                        // message unread.
                        client.SetReadFlag(messageUri, docProcess.SelectedWorkflow.ActiveCompletionSettings.SetAsRead);
                    }
                }
                else
                {
                    progress?.Report(new ProgressMessage("Moving message to back to source folder folder: " + targetFolderName, processId));
                }
                client.MoveItem(messageUri, targetMailboxUri);

                this.Disconnect();
                return;
            }
            catch (OperationCanceledException)
            {
                this.Disconnect();
                throw;
            }
            catch (Exception ex)
            {
                //Explorer and EWS cannot be used at the same time. Outlook opens and closes mailbox shortly after opening and leading to following error
                if (ex.Message.Contains("ErrorItemNotFound") & ignoreNotFound)
                {
                    return;
                }
                throw;
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Moves a message to Deleted Items on demand. It makes up to three attempts 2 s apart and
        /// reconnects between them without a cancellation check.
        /// </summary>
        public override void DeleteMessageManualAction(BaseDocumentProcess docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId)
        {
            try
            {
                try
                {
                    client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
                }

                // These lookups only confirm that the source folder resolves; a missing
                // non-default folder throws before anything is deleted.
                if (folderName.Equals("<Default>") || folderName.Equals("Default"))
                {
                    var inboxUri = GetMailboxInfo(userIndex, account).InboxUri;
                }
                else
                {
                    GetFolderUri(folderName, GetMailboxInfo(userIndex, account).RootUri, account.MailFolderAliases, out string folder, false);
                }

                int i = 0;
                while (i < 3)
                {
                    try
                    {
                        client.DeleteItem(messageUri, new DeletionOptions(DeletionType.MoveToDeletedItems));
                        break;
                    }
                    catch (Exception)
                    {
                        Disconnect();
                        progress.Report(new ProgressMessage("Failed to delete message as read on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), processId));
                        i = i + 1;
                        if (i < 3)
                        {
                            Thread.Sleep(2000);
                            client = InitializeClient(userIndex, account, false);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                this.Disconnect();
                throw;
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Moves a message into the workflow's processing folder through the retrying MoveItem; the
        /// processing path must already exist. The URI returned by the move replaces
        /// docProcess.UniqueUri, so later read, move and delete calls address the item in its new
        /// folder. Any failure other than cancellation becomes MoveObjectFailedException.
        /// </summary>
        private void MoveMessageToProcessingFolder(int userIndex, BaseAccountSettings account, ExchangeMessageInfo msgInfo, string mailFolderProcessingPath, BaseDocumentProcess docProcess)
        {
            // Runs outside the try, so a mailbox info failure escapes unwrapped. allowCancellation
            // false lets it go ahead after a stop request.
            var rootFolderUri = GetMailboxInfo(userIndex, account, false).RootUri;

            try
            {
                string processingFolderName = null;


                progress.Report(new ProgressMessage("Moving message to processing mail folder: " + mailFolderProcessingPath, docProcess.ProcessId));

                var processingFolderUri = GetFolderUri(mailFolderProcessingPath, rootFolderUri, account.MailFolderAliases, out processingFolderName, false);
                docProcess.ProcessingMailFolder = processingFolderName;

                docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, processingFolderUri, docProcess.EntityProcess.Id);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new MoveObjectFailedException("Error moving message to processing folder '" + mailFolderProcessingPath + "'. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads the full message with up to three attempts. ErrorItemNotFound returns null at
        /// once, without a retry. Other errors dispose the client, wait 2 s and reconnect: failures
        /// on attempts 0 and 1 retry, and a failure on attempt 2 rethrows, so at most three
        /// downloads are tried.
        /// </summary>
        private MailMessage FetchMessage(int userIndex, BaseAccountSettings account, ExchangeMessageInfo msgInfo, int messageIndex)
        {
            int attempt = 0;
            MailMessage mailMessage;

            while (true)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    mailMessage = client.FetchMessage(msgInfo.UniqueUri);
                    break;
                }
                catch(OperationCanceledException)
                {
                    this.Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("ErrorItemNotFound"))
                    {
                        mailMessage = null;
                        break;
                    }
                    else
                    {
                        this.Disconnect();
                        progress.Report(new ProgressMessage("Download failed on attempt " + attempt.ToString() + (attempt < 3 ? " ... Reconnecting client" : ""), 0));
                        attempt = attempt + 1;
                        if (attempt < 3)
                        {
                            Thread.Sleep(2000);
                            // This reconnect checks cancellation, so a stop during the retries
                            // ends with OperationCanceledException.
                            client = InitializeClient(userIndex, account);
                        }
                        else
                        {
                            throw;
                        }
                        continue;
                    }
                }
            }

            return mailMessage;
        }

        /// <summary>
        /// Builds a client for the chosen auth type, with the account's proxy when one is set, with
        /// 2 attempts, 2 s apart. A test run fails on the first error. allowCancellation false lets
        /// finalization and cleanup connect even after a stop was requested.
        /// </summary>
        private IEWSClient InitializeClient(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            IEWSClient newClient = null;

            var mailAccountUser = account.MailAccountUsers[userIndex];

            int i = 0;
            while (i < 2)
            {
                try
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so enabling TLS 1.0 to
                    // 1.2 here affects every later connection in the process, not just this
                    // account's.
                    if (account.IsEnableTls12)
                    {
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    }

                    // Checked inside the try so that a stop reaches the cancellation catch, which
                    // disposes the current client before rethrowing.
                    if (allowCancellation)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    NetworkCredential netCredentials = null;

                    switch (account.ExchangeAuthType)
                    {
                        // Default uses the process identity for Windows authentication, and
                        // otherwise the user name, password and the account's domain.
                        case ExchangeAuthTypes.Default:

                            if(mailAccountUser.IsWindowsAuthentication)
                            {
                                netCredentials = CredentialCache.DefaultNetworkCredentials;
                            }
                            else
                            {
                                netCredentials = new NetworkCredential(mailAccountUser.UserName, mailAccountUser.PassWord, account.Domain);
                            }
                            break;
                        // Resource owner password flow: a token is obtained with the user's
                        // credentials and the trimmed tenant, client id and secret, and the
                        // credential's user name is then set to the mailbox.
                        case ExchangeAuthTypes.ResourceOwnerPasswordCredentialFlow:
                            string[] scopes = { @"EWS.AccessAsUser.All" };

                            netCredentials = new OAuthNetworkCredential(new AzureROPCTokenProvider(mailAccountUser.TenantId?.Trim(), mailAccountUser.ClientId?.Trim(), mailAccountUser.ClientSecret?.Trim(), mailAccountUser.UserName, mailAccountUser.PassWord, scopes));
                            netCredentials.UserName = mailAccountUser.Mailbox;
                            break;
                        // Client credentials flow: no user password is involved, and the mailbox
                        // is reached through SMTP-address impersonation further down.
                        case ExchangeAuthTypes.ClientCredentialsFlow:
                            netCredentials = new OAuthNetworkCredential(new AzureClientCredsTokenProvider(mailAccountUser.TenantId, mailAccountUser.ClientId, mailAccountUser.ClientSecret));
                            netCredentials.UserName = mailAccountUser.Mailbox;
                            break;
                        default:
                            // Thrown inside the try, so a real run counts it as a failed attempt
                            // and retries once before rethrowing.
                            throw new Exception("Unhandled ExchangeAuthType: " + account.ExchangeAuthType.ToString());
                    }

                    newClient = EWSClient.GetEWSClient(account.HostName, netCredentials);
                    if (!string.IsNullOrWhiteSpace(account.Proxy))
                    {
                        newClient.Proxy = new WebProxy(account.Proxy);
                    }
                    // Impersonation applies only to the client credentials flow, and only when a
                    // mailbox is set.
                    if(account.ExchangeAuthType == ExchangeAuthTypes.ClientCredentialsFlow)
                    {
                        if (!string.IsNullOrWhiteSpace(mailAccountUser.Mailbox))
                        {
                            newClient.ImpersonateUser(ItemChoice.SmtpAddress, mailAccountUser.Mailbox);
                        }
                    }

                    break;
                }
                catch(OperationCanceledException)
                {
                    this.Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    // Disconnect disposes the client held in the field, not newClient.
                    this.Disconnect();

                    if (!IsTest)
                    {
                        progress.Report(new ProgressMessage("Recreating client failed on attempt " + i.ToString() + (i < 5 ? " ... Reconnecting client" : ""), 0));

                        i = i + 1;
                        if (i < 2)
                        {
                            Thread.Sleep(2000);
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
                }
            }
            return newClient;
        }

        /// <summary>
        /// Reads the folder URIs of the user's own mailbox, or of the named Mailbox when one is
        /// set. It makes up to three attempts with a 2 s pause and a reconnect between them, and an
        /// error whose text contains 'Mailbox information can not be read' stops the retries at
        /// once. Test runs rethrow the first failure.
        /// </summary>
        private ExchangeMailboxInfo GetMailboxInfo(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            ExchangeMailboxInfo mailboxInfo = null;
            var mailAccountUser = account.MailAccountUsers[userIndex];

            int i = 0;
            while (i < 3)
            {
                try
                {
                    if(allowCancellation)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    if (string.IsNullOrWhiteSpace(mailAccountUser.Mailbox))
                    {
                        mailboxInfo = client.GetMailboxInfo();
                    }
                    else
                    {
                        mailboxInfo = client.GetMailboxInfo(mailAccountUser.Mailbox);
                    }
                    break;
                }
                catch(OperationCanceledException)
                {
                    this.Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    this.Disconnect();
                    if (!IsTest)
                    {
                        progress.Report(new ProgressMessage("Retrieving mailbox info failed on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), 0));

                        i++;
                        if (i < 3 && !ex.Message.Contains("Mailbox information can not be read"))
                        {
                            Thread.Sleep(2000);
                            // The reconnect uses InitializeClient's default allowCancellation, so
                            // a pending stop can end these retries even when the caller passed
                            // false.
                            client = InitializeClient(userIndex, account);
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
                }
            }

            return mailboxInfo;
        }

        /// <summary>
        /// Lists matching messages in a folder, and in its subfolders when recursive is set,
        /// tagging each message with a path of the form "name/sub". A failed listing discards any
        /// partial results in the retry, because the list is cleared at each attempt. When the error
        /// is the MoveNext failure that InvalidOperationException reports, the messages in this
        /// folder are given up, the subfolders are still tried, and no retry happens.
        /// </summary>
        private List<ExchangeMessageInfoExt> ListMessages(int userIndex, BaseAccountSettings account, string folderUri, string folderName, MailQuery query, bool recursive)
        {
            List<ExchangeMessageInfoExt> exchMessageInfos = new List<ExchangeMessageInfoExt>();

            // Up to three attempts, 1 s apart, with a reconnect between them; test runs rethrow
            // the first failure.
            int i = 0;
            while (i < 3)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    exchMessageInfos.Clear();

                    foreach (var msgInfo in client.ListMessages(folderUri, query))
                    {
                        exchMessageInfos.Add(new ExchangeMessageInfoExt(folderName, folderUri, msgInfo));
                    }

                    if (recursive)
                    {
                        foreach (var subFolder in client.ListSubFolders(folderUri))
                        {
                            // Each subfolder call has its own retries and labels its messages with
                            // a path such as 'Inbox/Archive'. If a subfolder still fails, its
                            // exception lands in this folder's catch, and unless it is the
                            // MoveNext case this whole folder is listed again from the start.
                            exchMessageInfos.AddRange(ListMessages(userIndex, account, subFolder.Uri, folderName + "/" + subFolder.DisplayName, query, recursive));
                        }
                    }
                    break;
                }
                catch(OperationCanceledException)
                {
                    this.Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    if (ex is InvalidOperationException && ex.Message.Contains("MoveNext"))
                    {
                        if(recursive)
                        {
                            try
                            {
                                foreach (var subFolder in client.ListSubFolders(folderUri))
                                {
                                    exchMessageInfos.AddRange(ListMessages(userIndex, account, subFolder.Uri, folderName + "/" + subFolder.DisplayName, query, recursive));
                                }
                            }
                            catch(Exception exSubFolders)
                            {
                                progress?.Report(new ProgressMessage("Error processing subfolders: " + exSubFolders.Message, 0));
                            }
                        }

                        return exchMessageInfos;
                    }
                    this.Disconnect();
                    if (!IsTest)
                    {
                        progress.Report(new ProgressMessage("Listing message infos failed on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), 0));

                        i++;
                        if (i < 3)
                        {
                            // The pause here is 1 s, shorter than the 2 s used by the other
                            // helpers.
                            Thread.Sleep(1000);
                            client = InitializeClient(userIndex, account);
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
                }
            }

            return exchMessageInfos;
        }

        /// <summary>
        /// Lists the direct subfolders of one folder. It makes up to three attempts, 3 s apart,
        /// reconnecting between them; test runs rethrow the first failure.
        /// </summary>
        private ExchangeFolderInfoCollection ListSubFolders(int userIndex, BaseAccountSettings account, string folderUri)
        {
            ExchangeFolderInfoCollection folderInfos = null;

            int i = 0;
            while (i < 3)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    folderInfos = client.ListSubFolders(folderUri);
                    break;
                }
                catch(OperationCanceledException)
                {
                    this.Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    this.Disconnect();
                    if (!IsTest)
                    {
                        progress.Report(new ProgressMessage("Listing folder infos failed on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), 0));

                        i++;
                        if (i < 3)
                        {
                            Thread.Sleep(3000);
                            client = InitializeClient(userIndex, account);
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
                }
            }

            return folderInfos;
        }

        /// <summary>
        /// Used by FinalizeProcess to mark a message read, with up to three attempts 2 s apart.
        /// There is no cancellation check, and the reconnects pass allowCancellation false, so
        /// finalization can finish after a stop request.
        /// </summary>
        internal void SetReadFlag(int userIndex, BaseAccountSettings account, string messageUri, int processId)
        {
            int i = 0;
            while (i < 3)
            {
                try
                {
                    client.SetReadFlag(messageUri);

                    break;
                }
                catch (Exception)
                {
                    this.Disconnect();
                    progress.Report(new ProgressMessage("Failed to set message as read on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), processId));

                    i++;
                    if (i < 3)
                    {
                        Thread.Sleep(2000);
                        client = InitializeClient(userIndex, account, false);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Moves an item and returns the URI the client reports for it after the move. It makes
        /// three attempts, 2 s apart, reconnecting without a cancellation check. The loop is left
        /// only by returning or by rethrowing the third failure.
        /// </summary>
        private string MoveItem(int userIndex, BaseAccountSettings account, string itemUri, string destinationFolderUri, int processId)
        {
            int i = 0;
            while (i < 3)
            {
                try
                {
                    return client.MoveItem(itemUri, destinationFolderUri);
                }
                catch (Exception)
                {
                    this.Disconnect();
                    progress.Report(new ProgressMessage("Failed to move message on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), processId));

                    i++;
                    if (i < 3)
                    {
                        Thread.Sleep(2000);
                        client = InitializeClient(userIndex, account, false);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            throw new InvalidOperationException("This point should never be reached");
        }

        /// <summary>
        /// Permanence comes from the completion settings' own FinalizeLogicMail, not from an
        /// OverrideFinalizationLogic the caller may have applied. The two permanent variants give a
        /// hard delete; anything else moves the message to Deleted Items. Three attempts, 2 s
        /// apart.
        /// </summary>
        internal void DeleteMessage(int userIndex, BaseAccountSettings account, string messageUri, int processId, CompletionSettings comp)
        {
            bool permanentDeletion = (comp.FinalizeLogicMail == FinalizeLogic.DeletePermanently || comp.FinalizeLogicMail == FinalizeLogic.DeleteAfterProcessingPermanently);

            progress.Report(new ProgressMessage("Deleting message " + (permanentDeletion ? "(permanently)" : ""), processId));

            int i = 0;
            while (i < 3)
            {
                try
                {
                    client.DeleteItem(messageUri, new DeletionOptions(permanentDeletion ? DeletionType.HardDelete : DeletionType.MoveToDeletedItems));
                    break;
                }
                catch (Exception)
                {
                    this.Disconnect();
                    progress.Report(new ProgressMessage("Failed to delete message " + (permanentDeletion ? "(permanently)" : "") + " on attempt " + i.ToString() + (i < 3 ? " ... Reconnecting client" : ""), processId));
                    i = i + 1;
                    if (i < 3)
                    {
                        Thread.Sleep(2000);
                        client = InitializeClient(userIndex, account, false);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the completion settings to a mail message after processing: mark it read, delete
        /// it or move it, then notify on errors, log the stats as Completed and remove the working
        /// folder. Other object types go to the base implementation.
        /// </summary>
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            if(docProcess.Info.ObjectType != ImportObjectTypes.MailMessage)
            {
                base.FinalizeProcess(docProcess, isError);
                return;
            }
            // Built before license finalization and the mail actions below run.
            string processResult = this.GenerateProcessResult(docProcess);

            this.FinalizeProcessLicense(docProcess, isError);
            BaseAccountSettings account = docProcess.AccountSettings;
            Workflow workflow = docProcess.SelectedWorkflow;

            if (isError)
            {
                if (workflow != null)
                {
                    // On error the workflow's active settings are switched to its error settings
                    // on the workflow object itself, so the lines below read the error target and
                    // flags.
                    workflow.ActiveCompletionSettings = workflow.CompletionErrorSettings;
                }
            }
            // Without a workflow, the account's selected execution container supplies the
            // settings. If those are not CompletionSettings, nothing is marked, deleted or moved.
            var compSettings = ((workflow != null ? workflow.ActiveCompletionSettings : account.SelectedExecutionContainer?.ActivitySettings) as CompletionSettings);
            // An entry matches only when both its user name and its MailboxFilled equal those of
            // the process's user.
            int indexUser = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            int processId = docProcess.EntityProcess.Id;

            bool isExceptionThrown = false;
            if (compSettings != null)
            {
                try
                {
                    // Connects only when no client exists; an instance already in the field is
                    // reused.
                    if (client == null)
                    {
                        client = InitializeClient(indexUser, account, false);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
                }

                if (!isError)
                {
                    // On success a read-marking failure propagates to the caller.
                    if (compSettings.SetAsRead)
                    {
                        progress.Report(new ProgressMessage("Marking message as read (Processed)", processId));
                        this.SetReadFlag(indexUser, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                    }
                }

                // On error the same failure is recorded on the process instead, and it triggers
                // the error notification.
                if (isError && compSettings.SetAsRead)
                {
                    try
                    {
                        progress.Report(new ProgressMessage("Marking message as read (Error)", processId));
                        this.SetReadFlag(indexUser, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        isExceptionThrown = true;
                        docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Failed to set message as read (Error): " + ex.Message)));
                    }
                }

                FinalizeLogic finalizeLogicMail = compSettings.FinalizeLogicMail;
                // An override on the process replaces the configured finalize logic.
                if (docProcess.OverrideFinalizationLogic != null)
                {
                    finalizeLogicMail = (FinalizeLogic)docProcess.OverrideFinalizationLogic;
                }

                // Delete and DeletePermanently apply in every case; the two after-processing
                // variants apply only on success. For example, DeleteAfterProcessing with isError
                // true deletes nothing, and since it is not MoveToMailFolder the message stays
                // where it is.
                if (finalizeLogicMail == FinalizeLogic.Delete || finalizeLogicMail == FinalizeLogic.DeletePermanently || ((finalizeLogicMail == FinalizeLogic.DeleteAfterProcessing || finalizeLogicMail == FinalizeLogic.DeleteAfterProcessingPermanently) && !isError))
                {
                    progress.Report(new ProgressMessage("Deleting message", processId));
                    this.DeleteMessage(indexUser, account, docProcess.UniqueUri, docProcess.EntityProcess.Id, compSettings);
                    docProcess.ObjectDeleted = true;
                }
                else if (finalizeLogicMail == FinalizeLogic.MoveToMailFolder)
                {
                    // allowCancellation false so the move still happens after a stop request.
                    // rootFolderUri is later reused to hold the target folder URI.
                    ExchangeMailboxInfo mailboxInfo = GetMailboxInfo(indexUser, account, false);
                    string rootFolderUri = mailboxInfo.RootUri;

                    string mailfolder = null;
                    try
                    {
                        if (compSettings.IsMailFolderCustom)
                        {
                            // A custom path is split on '/', empty segments are dropped, and each
                            // segment is passed through ConvertPath with the process; for example,
                            // 'A//B' gives the two converted segments joined by a single '/'.
                            string[] folders = compSettings.MailFolderTargetPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < folders.Length; i++)
                            {
                                folders[i] = BaseFieldPop.ConvertPath(folders[i], docProcess);
                            }
                            mailfolder = string.Join("/", folders);
                        }
                        else
                        {
                            mailfolder = compSettings.MailFolderTargetPath;
                        }
                        string name = null;
                        if (isError)
                        {
                            if (!string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderErrorPath))
                            {
                                // A non-empty error-path override on the process replaces the
                                // configured target.
                                mailfolder = docProcess.OverrideMailTargetFolderErrorPath;
                                progress.Report(new ProgressMessage("Moving message to error mail folder: " + mailfolder, processId));
                            }
                            else
                            {
                                progress.Report(new ProgressMessage("Moving message to error mail folder: " + mailfolder, processId));
                            }
                            // Missing folders are created only for custom paths; a fixed target
                            // path must already exist.
                            rootFolderUri = GetFolderUri(mailfolder, rootFolderUri, account.MailFolderAliases, out name, compSettings.IsMailFolderCustom, processId);
                            docProcess.DestMailFolder = name;
                        }
                        else
                        {
                            if (compSettings.IsMailFolderCustom)
                            {
                                string[] folders = compSettings.MailFolderTargetPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < folders.Length; i++)
                                {
                                    folders[i] = BaseFieldPop.ConvertPath(folders[i], docProcess);
                                }
                                mailfolder = string.Join("/", folders);
                            }
                            else
                            {
                                mailfolder = compSettings.MailFolderTargetPath;
                            }

                            if (!string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderProcessedPath))
                            {
                                mailfolder = docProcess.OverrideMailTargetFolderProcessedPath;
                                progress.Report(new ProgressMessage("Moving message to processed mail folder: " + mailfolder, processId));
                            }
                            else
                            {
                                progress.Report(new ProgressMessage("Moving message to processed mail folder: " + compSettings.MailFolderTargetPath, processId));
                            }
                            rootFolderUri = GetFolderUri(mailfolder, rootFolderUri, account.MailFolderAliases, out name, compSettings.IsMailFolderCustom, processId);
                            docProcess.DestMailFolder = name;
                        }
                        
                        // The URI returned by the move replaces UniqueUri for any later action on
                        // the message.
                        docProcess.UniqueUri = MoveItem(indexUser, account, docProcess.UniqueUri, rootFolderUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed move on error is recorded and triggers the notification; on
                        // success it becomes MoveObjectFailedException and propagates.
                        if (isError)
                        {
                            isExceptionThrown = true;
                            docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error moving message to error mailfolder '" + mailfolder + "'. Message: " + ex.Message)));
                        }
                        else
                        {
                            throw new MoveObjectFailedException("Error moving message to mailfolder '" + mailfolder + "'. Message: " + ex.Message);
                        }
                    }
                }
            }

            // The non-short-circuit '|' evaluates both flags, and either one triggers the error
            // notifications. A notification failure is recorded on the process rather than thrown.
            if (isError | isExceptionThrown)
            {
                try
                {
                    this.SendNotificationMailsError(docProcess);
                }
                catch (Exception ex2)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex2));
                    isExceptionThrown = true;
                }
            }

            // The stats are logged with state Completed on both success and error.
            this.ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings, "", ProcessStates.Completed, false, processResult);

            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Walks the path one segment at a time from the root URI. A segment missing at the current
        /// level is tried again with each name in the first alias group that contains it, ignoring
        /// case, and the name that exists replaces the segment; if none exists, the folder is
        /// created or the call throws. For example, 'In/Orders' with the alias group {Inbox, In}:
        /// 'In' is missing, 'Inbox' exists, and folderName becomes 'Inbox/Orders'.
        /// </summary>
        private string GetFolderUri(string folderPath, string rootFolderUri, List<MailFolderAlias> folderAliases, out string folderName, bool createFolderIfNotExists, int processId = 0)
        {
            ExchangeFolderInfo folderInfo = null;

            var folders = folderPath.Split('/');

            var lastUri = rootFolderUri;
            for (int i = 0; i < folders.Length; i++)
            {
                if (!client.FolderExists(lastUri, folders[i], out folderInfo))
                {
                    bool foundAlias = false;
                    // Only the first group that contains the segment is tried, and the segment's
                    // own name, being one of its aliases, is tried again.
                    var aliases = folderAliases.FirstOrDefault(p => p.Aliases.Any(q => q.Equals(folders[i], StringComparison.InvariantCultureIgnoreCase)));
                    if (aliases != null)
                    {
                        foreach (var alias in aliases.Aliases)
                        {
                            if (client.FolderExists(lastUri, alias, out folderInfo))
                            {
                                foundAlias = true;
                                folders[i] = alias;
                                break;
                            }
                        }
                    }
                    if (!foundAlias)
                    {
                        if (createFolderIfNotExists)
                        {
                            progress.Report(new ProgressMessage($"Creating mailfolder '{folders[i]}' of folderpath '{folderPath}'", processId));
                            folderInfo = client.CreateFolder(lastUri, folders[i]);
                        }
                        else
                        {
                            throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                        }
                    }
                }
                // Each resolved or created folder becomes the parent for the next segment.
                lastUri = folderInfo.Uri;
            }
            folderName = String.Join("/", folders);

            return folderInfo.Uri;
        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors reports no problem.
        /// </summary>
        private static bool RemoteCertificateValidationHandler(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }



        /// <summary>
        /// Disposal errors are swallowed, so this can be called from catch and finally blocks and
        /// more than once; the field keeps the disposed instance.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                client?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Flattens a folder tree into leaf paths. A folder with subfolders contributes only its
        /// prefixed leaf paths, not itself, and '&lt;Default&gt;' contributes nothing. For example,
        /// A with subfolders B and C, where C holds D, gives 'A/B' and 'A/C/D'.
        /// </summary>
        private List<string> PopulateFolderListString(MailFolder mailFolder)
        {
            List<string> mailfolders = new List<string>();
            if (mailFolder.Name.Equals("<Default>"))
            {
                return mailfolders;
            }
            if (mailFolder.SubFolders.Any())
            {
                foreach (var folder in mailFolder.SubFolders)
                {
                    mailfolders.AddRange(PopulateFolderListString(folder));
                }
                for (int i = 0; i < mailfolders.Count; i++)
                {
                    mailfolders[i] = mailFolder.Name + "/" + mailfolders[i];
                }
            }
            else
            {
                mailfolders.Add(mailFolder.Name);
            }

            return mailfolders;
        }

        /// <summary>
        /// Builds the folder list shown by test runs: a default entry with an empty URI, then the
        /// tree under the root. Entries whose URI equals the tasks, journal, drafts, contacts or
        /// calendar folder are removed. RemoveAll checks only the top-level list, so such folders
        /// nested deeper stay.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, ExchangeMailboxInfo info)
        {
            List<MailFolder> mailfolders = new List<MailFolder>();
            try
            {
                string rootUri = info.RootUri;

                mailfolders.Add(new MailFolder(MailFolder.DefaultFolder, ""));
                mailfolders.AddRange(PopulateFoldersList(userIndex, account, rootUri));
            }
            catch(Exception)
            {
                throw;
            }

            mailfolders.RemoveAll(p => p.FolderUri.Equals(info.TasksUri));
            mailfolders.RemoveAll(p => p.FolderUri.Equals(info.JournalUri));
            mailfolders.RemoveAll(p => p.FolderUri.Equals(info.DraftsUri));
            mailfolders.RemoveAll(p => p.FolderUri.Equals(info.ContactsUri));
            mailfolders.RemoveAll(p => p.FolderUri.Equals(info.CalendarUri));
            return mailfolders;
        }

        /// <summary>
        /// Recurses through ListSubFolders and its retries. Folders whose display names are on the
        /// exclusion list, ignoring case, are dropped together with their whole subtree, and a
        /// folder's subfolders are read only when ChildFolderCount is positive.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, string folderUri)
        {
            List<MailFolder> mailfolders = new List<MailFolder>();
            foreach (var folderInfo in ListSubFolders(userIndex, account, folderUri))
            {
                if (!folderInfo.DisplayName.Equals("Conversation Action Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Quick Step Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("News Feed", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Notes", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Suggested Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Sync Issues", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Tasks", StringComparison.InvariantCultureIgnoreCase) &&
                    !folderInfo.DisplayName.Equals("Calendar", StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    MailFolder mailFolder = new MailFolder(folderInfo.DisplayName, folderInfo.Uri);
                    mailfolders.Add(mailFolder);
                    if (folderInfo.ChildFolderCount > 0)
                    {
                        mailFolder.SubFolders = PopulateFoldersList(userIndex, account, folderInfo.Uri);
                    }
                }

            }

            return mailfolders;
        }

        /// <summary>
        /// Deletes the nested folders recorded during Import when they hold no subfolders and the
        /// listing returns no message. It uses the client as it stands in the field and does not
        /// connect. Errors for one folder are reported, and the loop moves on to the next.
        /// </summary>
        public override void RemoveEmptyParentFolders()
        {
            foreach (var item in removableMailfolderUriList)
            {
                progress.Report(new ProgressMessage($"Checking parent mailfolder '{item.Value}' for deletion when empty", 0, ProgressTypes.SubItem));
                try
                {
                    if (item.Value.Contains('/'))
                    {
                        if (!client.ListSubFolders(item.Key).Any())
                        {
                            if (!client.ListMessages(item.Key, 1, ExchangeListMessagesOptions.None).Any())
                            {
                                progress.Report(new ProgressMessage($"Deleting empty parent mailfolder '{item.Value}'"));
                                client.DeleteFolder(item.Key);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    progress.Report(new ProgressMessage($"Error deleting mailfolder '{item.Value}' - Message: { ex.Message}"));
                }
            }
        }
    }
}
