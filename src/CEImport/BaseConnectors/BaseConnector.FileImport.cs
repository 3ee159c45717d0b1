/*
 * Processes one input file and later deletes what was processed. ProcessFile first claims the file
 * with marker files next to it: an exclusively created .bsy claims it, existing .err, .erp or .imp
 * markers mean it was already handled, and a .rdy marker is removed once the claim succeeds. It
 * then reads .msg/.eml files once into an ImportInfo. In test mode it copies the file and can run
 * rule matching, reporting the result through progress. In service mode it logs the file to the
 * database, can check and update a file index with orf files and a SHA1 checksum, copies the file
 * into a working folder, and then either runs rule matching or queues it. DeleteBatch later
 * removes the source objects and their .bsy markers, choosing from the CurrentFile, CurrentFolder
 * and CurrentFileGroup on the document process; ProcessFile sets CurrentFile.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Exceptions;
using Telerik.Reporting;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using CEImport.Settings;
using Aspose.Email;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Returns true when the file was processed, queued or deliberately skipped by date, and
        /// false when it was ignored, cancelled or failed; in service mode an OutOfVolumeException
        /// escapes to the caller instead.
        /// </summary>
        public bool ProcessFile(CEFileInfo fi, Settings.BaseAccountSettings account, int indexInCollection
                                                                        , bool includeRuleMatching
                                                                        , CancellationToken ct
                                                                        , string testWrkFolder
                                                                        , int fileCount)
        {
            //Settings Documentprocess            
            var docProcess = new BaseDocumentProcess
            {                
                IndexInMessageCollection = indexInCollection,
                AccountSettings = account
            };

            // Cancellation and errors inside this block are turned into a rollback or a finalized
            // failed process by the catches at the end.
            try
            {
                // Cancellation is checked explicitly only here, before any marker file exists, so
                // cancelling at this point leaves nothing on disk.
                ct.ThrowIfCancellationRequested();

                //Check license
                if (!IsTest)
                {
                    // The license is checked before the file is claimed, so an exhausted volume
                    // leaves the file untouched; the general catch rethrows this exception in
                    // service mode.
                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                    {
                        throw new OutOfVolumeException();
                    }
                }
                
                //Check if file was deleted
                if (!File.Exists(fi.FullName))
                {
                    // The file may have been removed between listing and processing; this case is
                    // reported only at verbose level.
                    progress.Report(new ProgressMessage("File no longer exists and will be ignored (1): " + Path.GetFileNameWithoutExtension(fi.FullName), 0, ProgressTypes.Verbose));
                    return false;
                }

                if (!IsTest)
                {
                    // The .rdy name is built here but the marker is deleted only after this
                    // process has claimed the file.
                    var rdyFileName = fi.FullName + ".rdy";

                    try
                    {
                        // Any of these outcome markers means the file has already been handled, so
                        // it is skipped without creating a .bsy.
                        if (File.Exists(fi.FullName + ".err") || File.Exists(fi.FullName + ".erp") || File.Exists(fi.FullName + ".imp"))
                        {
                            progress.Report(new ProgressMessage($"File was already removed or processed by another service: {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)})", 0, ProgressTypes.Verbose));
                            return false;
                        }

                        //create the busy file, in that way the file will not be processed twice
                        bool isAlreadyHandled = false;
                        // FileMode.CreateNew throws if the .bsy already exists, so only one
                        // process can create it; that exception lands in the catch below. The
                        // stream is disposed at once, and the empty file alone is the claim.
                        using (new FileStream(fi.FullName + ".bsy", FileMode.CreateNew))
                        {
                            // Checked again after claiming, because another process may have
                            // finished or removed the file between the first check and the
                            // creation of the .bsy.
                            if (!File.Exists(fi.FullName) || File.Exists(fi.FullName + ".err") || File.Exists(fi.FullName + ".erp") || File.Exists(fi.FullName + ".imp"))
                            {
                                isAlreadyHandled = true;
                            }
                        }

                        if (isAlreadyHandled)
                        {
                            progress.Report(new ProgressMessage($"File is already being processed and will be ignored (1): {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)}) ", 0, ProgressTypes.Verbose));
                            // The claim just made is released, because the file is handled
                            // elsewhere.
                            File.Delete(fi.FullName + ".bsy");
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        // Every exception in the claim block ends here, including the CreateNew
                        // collision; no marker is deleted, so a .bsy made by another process stays
                        // in place.
                        progress.Report(new ProgressMessage($"File is already being processed and will be ignored (2): {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)})", 0, ProgressTypes.Verbose));
                        return false;
                    }

                    if (File.Exists(rdyFileName))
                    {
                        // Removed only after a successful claim, so a file skipped above keeps its
                        // .rdy marker.
                        File.Delete(rdyFileName);
                    }
                }

                // Parse file
                if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                {
                    // The full name, with [*] around the base name, is logged only in test mode or
                    // when attachment info is stored.
                    progress.Report(new ProgressMessage("Parsing file: [*]" + Path.GetFileNameWithoutExtension(fi.FullName) + "[*]" + Path.GetExtension(fi.FullName) + "\t(" + Path.GetDirectoryName(fi.FullName) + ")", 0));
                }
                else 
                {
                    // Otherwise only the directory and the extension are logged, e.g. "C:\in" and
                    // ".pdf" give "C:\in\.pdf", so the file name is left out.
                    progress.Report(new ProgressMessage("Parsing file: " + @$"{(Path.Combine(Path.GetDirectoryName(fi.FullName) ,Path.GetExtension(fi.Name)))}", 0));                
                }

                
                // Kept so that both the process start and the download start can be set to this
                // moment later.
                var processStart = DateTime.Now;

                // get size of file
                ImportInfo importInfo = new ImportInfo(ImportObjectTypes.File)
                {
                    FileName = fi.Name,
                    FileNameFull = fi.FullName,
                    DateCreated = fi.DateCreated,
                    DateModified = fi.DateModified,
                    Size = fi.Size,
                    ParentFolder = new DirectoryInfo(Path.GetDirectoryName(fi.FullName)).Name                    
                };
                // Divides by 1000, not 1024, with two decimals: 2048 bytes gives "2.05kb".
                importInfo.SizeString = (importInfo.Size / 1000.0).ToString("f2") + "kb"; //File size in kb

                // Stays null unless an existing orf file is found during indexing; it then
                // supplies earlier recognition results.
                List<WorkflowDocument> orfAttachDocs = null;
                
                docProcess.CurrentFile = fi;
                docProcess.IndexInMessageCollection = indexInCollection;

                // Stays null for any extension other than .msg/.eml; only those paths pass it to
                // StoreAttachments.
                Aspose.Email.MailMessage mail = null; 

                //Get extension
                var ext = Path.GetExtension(fi.Name).ToLower();

                // Read the mail only once !!
                if (ext.Equals(".msg") || ext.Equals(".eml"))
                {
                    // The extension was lowercased, so a file ending in .MSG or .EML is also
                    // loaded here.
                    switch (ext)
                    {
                        case ".eml":
                            mail = MailMessage.Load(fi.FullName, new EmlLoadOptions());
                            break;

                        case ".msg":
                            mail = MailMessage.Load(fi.FullName, new MsgLoadOptions());
                            break;
                    }
                    //get MailInfo
                    importInfo.ObjectType = ImportObjectTypes.Message;
                    // The full path serves as the unique reference for the message.
                    importInfo.UniqueUri = fi.FullName;

                    string recipients = "";

                    // Initialize FROM if it is not already set
                    importInfo.From = mail.From?.ToString() ?? "";

                    // Manipulate some message properties
                    recipients = "";
                    for (int itoCount = 0; itoCount < (mail.To.Count); itoCount++)
                    {
                        // Addresses are joined with "|": To entries a and b give "a|b", and an
                        // empty list leaves "".
                        recipients += ((recipients.Equals("")) ? "" : "|") + (mail.To[itoCount]);
                    }
                    importInfo.To = recipients;

                    recipients = "";
                    for (int ccCount = 0; ccCount < (mail.CC.Count); ccCount++)
                    {
                        recipients += ((recipients.Equals("")) ? "" : "|") + (mail.CC[ccCount]);
                    }
                    importInfo.Cc = recipients;
                  
                    importInfo.ParentMailFolder =  Path.GetDirectoryName(fi.FullName);
                    // The message date is stored in local time.
                    importInfo.DateReceived = mail.Date.ToLocalTime();
                    importInfo.Subject = mail.Subject;
                  
                    //Need to make sure we have a unique messageID for directories
                    if (string.IsNullOrWhiteSpace(mail.MessageId) || mail.MessageId.Length < 4)
                    {
                        // A blank MessageId or one shorter than 4 characters is replaced by
                        // "DUMMY_I_" plus a new GUID, so every message gets a distinct id; the
                        // same file gets a different id on each run.
                        importInfo.MessageID = "DUMMY_I_" + Guid.NewGuid().ToString();
                        BaseImporter.AddMessage("---> Message ID not found, using random value: " + importInfo.MessageID, docProcess.ProcessId);
                    }
                    else
                    {
                        importInfo.MessageID = mail.MessageId;
                    }
                    importInfo.Body = mail.Body;
                    importInfo.BodyHtml = mail.HtmlBody;
                    importInfo.Priority = mail.Priority;
                    importInfo.MessageFileNameFull = fi.FullName;
                    // The loaded mail is kept on the process so later steps reuse it instead of
                    // reading the file again.
                    docProcess.CurrentMessage = mail;
                }                

                // test account, just download and save import doc
                if (IsTest)
                {
                    // When rule matching is off, test mode only reports importInfo without copying
                    // the file.
                    if (includeRuleMatching)
                    { //is false from configuration window. When save in configuration window
                        // The test working folder is made from the given folder, a seconds
                        // timestamp and the index.
                        docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());

                        // Taken from the sanitized name and not lowercased; a name without an
                        // extension gets ".none".
                        ext = Path.GetExtension(removeInvalidPathChars(fi.Name));
                        if (String.IsNullOrEmpty(ext)) ext = ".none";

                        // The copy is named by index: index 3 and "Invoice.pdf" give "3.pdf" in
                        // the attachment working folder.
                        string dstFile = Path.Combine(docProcess.AttachmentWorkingFolder, indexInCollection.ToString() + ext);

                        if (ext.Equals(".msg") || ext.Equals(".eml"))
                        {
                            // For mail files the attachments are stored instead of the message
                            // file itself.
                            StoreAttachments(mail, importInfo, docProcess, MailAttachmentTypes.All);
                        }
                        else if (string.IsNullOrWhiteSpace(docProcess.AccountSettings.OrfMirrorFolder) || !importInfo.Children.Any(p => p.OriginalFileName.Equals(fi.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Otherwise the file is copied when no orf mirror folder is set or no
                            // child already has this original name (compared case-insensitively).
                            handler.DownloadFile(fi, dstFile);
                            importInfo.Children.Add(new WorkflowDocument(fi.Name, dstFile));
                        }
                        progress.Report(new ProgressMessage("=== Parsing file " + indexInCollection + " of " + fileCount + " ===", 0, ProgressTypes.Verbose));

                        // The no-deletion flag defaults to false when the base settings are
                        // missing.
                        progress.Report(new ProgressMessage("Performing rule matching..."));
                        (List<StatsRuleStep> matchedRules, ActivityContainer container) = docProcess.GetDocProcessExecutionBlock(importInfo, account, progress
                                                                                                                                , ct
                                                                                                                                , BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false
                                                                                                                                , IsTest
                                                                                                                                , ReportDataHandler);

                        // The mail reference is cleared before importInfo is handed to the caller.
                        importInfo.CurrentMailMessage = null;
                        progress.Report(new ProgressMessage("Advanced license count: " + docProcess.AdvLicenseCount));
                        importInfo.MatchedRules = matchedRules;
                        importInfo.MatchedContainer = container;
                        // After the match is reported, the account temp folder is deleted
                        // recursively together with its contents.
                        progress.Report(new ProgressMessage("File matched to: " + string.Join("; ", importInfo.MatchedContainer.Name)));
                        // Remove temp folder content
                        Directory.Delete(docProcess.AccountTempFolder, true);
                    }
                    // In test mode the result reaches the caller as the Object of a progress
                    // message, whether or not rule matching ran.
                    progress.Report(new ProgressMessage() { Object = importInfo });
                }
                //normal import importer service
                else 
                {     
                    // Check if file is not stored in database
                    (bool isInsert, int statsImportLogId) = ReportDataHandler.LogInitialObject(imp.BaseSettings.DataBaseSettings, importInfo);
                                       

                    // LogInitialObject reports whether a new database row was inserted; if not,
                    // the file is already being processed, so the claim is released and the file
                    // is skipped.
                    if (!isInsert)
                    {                        
                        //remove .bsy file
                        if (File.Exists(fi.FullName + ".bsy")) File.Delete(fi.FullName + ".bsy");                        
                        progress.Report(new ProgressMessage($"File is already in progress with ID {statsImportLogId} and will be ignored", 0, ProgressTypes.Info));
                        return false;
                    }
                                        
                    // These container formats are never indexed, even when indexing is on.
                    List<String> filesToIgnoreIndexing = new List<String> { ".msg", ".pst", ".eml", ".zip" };

                    // Uses the lowercased extension of the original name.
                    if (account.EnableFileIndexing && !filesToIgnoreIndexing.Contains(ext))
                    {
                        //log to EXTInfo
                        //Check if info is stored  in  ImportInfoDetail
                        ExtInfoFile findExtInfo = ReportDataHandler.LogExtFileIndex(imp.BaseSettings.DataBaseSettings, importInfo, account);

                        //check if the documents falls outside the specified period
                        if ((account.MaxDateReceivedTo.Year <= 2050) &&
                            account.MaxDateReceivedTo != DateTime.MinValue &&
                            findExtInfo.MetaDateCreated != null &&
                            !((findExtInfo.MetaDateCreated >= account.MaxDateReceived) && (findExtInfo.MetaDateCreated < account.MaxDateReceivedTo)) &&
                            !((findExtInfo.MetaDateLastChanged >= account.MaxDateReceived) && (findExtInfo.MetaDateLastChanged < account.MaxDateReceivedTo)))
                        {                            
                            // Skipped only when the upper bound is set (not MinValue), its year is
                            // at most 2050, a creation date exists, and neither the creation nor
                            // the last-changed date lies in [MaxDateReceived, MaxDateReceivedTo).
                            // A file created before the window but changed inside it is still
                            // processed.
                            progress.Report(new ProgressMessage("File falls outside of specified period and will be skipped", 0, ProgressTypes.Info));
                            //Rename extention .bsy to imp
                            if (!account.PreventImpFile)
                            {
                                // The .bsy becomes an .imp marker, which the earlier checks treat
                                // as handled, so the file is not picked up again.
                                File.Move(fi.FullName + ".bsy", fi.FullName + ".imp");                           
                            }
                            else
                            {
                                // PreventImpFile keeps no marker: the claim is only released.
                                File.Delete(fi.FullName + ".bsy");
                            }
                            // Counts as handled even though nothing was imported.
                            return true;
                        }

                        //File was already processed
                        if (File.Exists(findExtInfo?.OrfFileName))
                        {
                            // An orf file from an earlier run provides the recognition results;
                            // without one the file is flagged for reindexing, which later writes a
                            // new orf file and checksum.
                            progress.Report(new ProgressMessage("Orf file found at " + findExtInfo.OrfFileName + " and will be loaded", 0));
                            orfAttachDocs = CECommon.Crypto.DeserializeImportInfo(findExtInfo.OrfFileName).Children;                                                                                               
                        }
                        else
                        {
                            // Read later, after rule matching, to decide whether the orf file and
                            // checksum are written.
                            importInfo.NeedsReindexing = true;
                        }                   
                    }

                    // The service working folder is built from the temp folder, the account name
                    // without spaces, and the index.
                    docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder
                                                    , account.Name.Replace(" ", "")
                                                    , indexInCollection.ToString());

                    // Same rule as in test mode: sanitized name, no lowercasing, ".none" for a
                    // name without an extension.
                    ext = Path.GetExtension(removeInvalidPathChars(fi.Name));
                    if (String.IsNullOrEmpty(ext)) ext = ".none";
                  
                    
                    string dstFile = Path.Combine(docProcess.AttachmentWorkingFolder, indexInCollection.ToString() + ext);                                      


                    if (ext.Equals(".msg") || ext.Equals(".eml"))
                    {
                        // Mail files again go through StoreAttachments with the already loaded
                        // message.
                        StoreAttachments(mail, importInfo, docProcess, MailAttachmentTypes.All);                        
                    }
                    else
                    {
                        try
                        {
                            // Copies the source file into the working folder under the index-based
                            // name.
                            handler.DownloadFile(fi, dstFile);
                        }
                        catch (Exception)
                        {
                            // A failed copy is ignored only when the source has vanished
                            // meanwhile; any other failure goes to the general error handling.
                            if (!File.Exists(fi.FullName))
                            {
                                progress.Report(new ProgressMessage("File no longer exists and will be ignored (2): " + Path.GetFileNameWithoutExtension(fi.FullName), 0, ProgressTypes.Verbose));
                                return false;
                            }
                            throw;
                        }

                        // Null when no orf documents were loaded; more than one throws, which ends
                        // in the general error handling.
                        var orfDoc = orfAttachDocs?.SingleOrDefault();

                        // Single file document needs to be cleared from XML settings
                        importInfo.Children.Clear();

                        // Create Workflow object that can be used by activities
                        WorkflowDocument newDoc = new WorkflowDocument(fi.Name, dstFile);
                        // The children were cleared first, so this copy is the only child.
                        importInfo.Children.Add(newDoc);

                        // Take over the recognition results of the orf file
                        if (orfDoc?.Media?.FirstOrDefault()?.OcrResults != null)
                        {
                            // Reuses the OCR results from the orf file on the first media of the
                            // new document.
                            newDoc.Media[0].OcrResults = orfDoc.Media[0].OcrResults;
                        }
                    }

                    //Check license
                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                    {
                        // The license is checked a second time, after the copy and before
                        // processing starts.
                        throw new OutOfVolumeException();
                    }

                    progress.Report(new ProgressMessage("=== Processing file " + indexInCollection + " of " + fileCount + " ===", 0, ProgressTypes.Verbose));

                    // The download time therefore runs from the start of ProcessFile to now,
                    // including parsing and indexing.
                    docProcess.StartProcessTime = processStart;
                    docProcess.StartDownloadTime = processStart;
                    docProcess.EndDownloadTime = DateTime.Now;
                    docProcess.StartRuleMatchTime = DateTime.Now;

                    docProcess.CurrentFile = fi;
                    docProcess.Info = importInfo;

                    // Chooses the description from the object type: the file name for files, the
                    // full message path for mails.
                    switch (docProcess.Info.ObjectType)
                    {
                        case ImportObjectTypes.File:
                            docProcess.ProcessTagDescription = docProcess.Info.FileName;
                            break;

                        case ImportObjectTypes.Folder:
                            docProcess.ProcessTagDescription = docProcess.Info.FolderName;
                            break;

                        case ImportObjectTypes.Message:
                            docProcess.ProcessTagDescription = docProcess.Info.MessageFileNameFull;
                            break;
                    }

                    // Rule matching runs now when pending matching is enabled; otherwise the
                    // process is stored in the database queue.
                    if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                    {
                        // The result of ProcessRuleMatching is only acted on after indexing, so
                        // the orf file and checksum are written even when processing does not go
                        // on.
                        progress.Report(new ProgressMessage("Performing rule matching..."));                        

                        //IMP RULE in the end. Only when file is processed succesfully. It will not be set the marker immediately after rule matching!
                        bool proceed = ProcessRuleMatching(docProcess, false);

                        //write ORF file when set
                        if (docProcess.AccountSettings.EnableFileIndexing && docProcess.Info.NeedsReindexing)
                        {                                                                                    
                            // Uses OrfMirrorFolder when the alias is active or empty, otherwise
                            // the alias; the variable first holds this folder and later the orf
                            // file path or null.
                            string orfFileName = (account.OrfMirrorFolderAliasActive || string.IsNullOrWhiteSpace(docProcess.AccountSettings.OrfMirrorFolderAlias))? docProcess.AccountSettings.OrfMirrorFolder : docProcess.AccountSettings.OrfMirrorFolderAlias;

                            // check of dir bestaat
                                                           
                            if (Directory.Exists(orfFileName))
                            {
                                // get extension of file
                                var currentExt = Path.GetExtension(docProcess.Info.FileNameFull).ToUpper().Replace(".", "").Replace("TIFF", "TIF").Replace("JPEG", "JPG");

                                // The same PropGuid names the orf file in both branches below.
                                Guid? currGuid = importInfo.PropGuid;

                                // With this option an orf file is written for every file, whatever
                                // its format or OCR results.
                                if (docProcess.AccountSettings.GenerateLastOrfOnAllFiles)
                                {
                                    // "}}" in the interpolated string gives a literal "}", so the
                                    // name is "{guid}_scan.pdf.orf".
                                    orfFileName = Path.Combine(orfFileName, "{" + $"{currGuid}" + $"}}_{Path.GetFileName(docProcess.Info.FileNameFull)}" + ".orf");

                                    CECommon.Crypto.SerializeImportInfo(orfFileName, importInfo);
                                }
                                else
                                {

                                    // Otherwise only extensions named in SupportedFileFormatsOrf
                                    // count, after uppercasing, removing the dot and mapping TIFF
                                    // to TIF and JPEG to JPG: "scan.jpeg" gives "JPG".
                                    if (Enum.GetNames(typeof(SupportedFileFormatsOrf)).Where(p=>p.Equals(currentExt)).Any())
                                    {

                                        // An orf file is written only when the first media of the
                                        // first child has OCR results; otherwise null is recorded.
                                        if ((docProcess.Info.Children.FirstOrDefault()?.Media[0].OcrResults?.Any()).GetValueOrDefault())
                                        {
                                            orfFileName = Path.Combine(orfFileName, "{" + $"{currGuid}" + $"}}_{Path.GetFileName(docProcess.Info.FileNameFull)}" + ".orf");
                                            CECommon.Crypto.SerializeImportInfo(orfFileName, importInfo);
                                        }
                                        else
                                        {
                                            orfFileName = null;
                                        }
                                    }
                                    else
                                    {
                                        orfFileName = null;
                                    }
                                }
                            }

                            //bereken de checksum
                            byte[] sha1Value = null;
                            // The SHA1 of the source file is read through a 1.2 MB buffer.
                            var bufferSize = 1200000; // buffer size in bytes
                            using (var stream = new BufferedStream(File.OpenRead(docProcess.Info.FileNameFull), bufferSize))
                            {
                                using (SHA1 sha = SHA1.Create())
                                {
                                    // The hash is turned into text with BytesToString and saved
                                    // together with the orf file name.
                                    sha1Value = sha.ComputeHash(stream);
                                }
                            }

                            //update database with orf filename and checksum
                            ReportDataHandler.UpdateExtFileIndex(BaseImporter.BaseSettings.DataBaseSettings, docProcess.Info, orfFileName, BytesToString(sha1Value), account);                            
                        }

                        // Returns only after indexing is done, so the database has the checksum
                        // even for files that stop here.
                        if (!proceed) return false;
                    }
                    else 
                    {
                        // Store pending process in database queue
                        StoreRuleMatchPending(docProcess, this);
                    }
                }
                // Reached after rule matching or after queuing.
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the token rolls back the process; the file is also set as
                // CurrentFolder before RollBackProcess.
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFolder = fi;
                RollBackProcess(docProcess, true);
                return false;
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                // The same rollback when the cancellation arrives wrapped in an AggregateException
                // from a task.
                progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFolder = fi;
                RollBackProcess(docProcess, true);
                return false;
            }
            catch (Exception exp)
            {
                //initialize exception
                progress.Report(new ProgressMessage("====>The error message: " + exp.Message + exp.StackTrace));
                // In test mode the account and the error are only reported; nothing is finalized.
                if (IsTest)
                {
                    progress.Report(new ProgressMessage() { Object = account });
                    progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with file '{1}'. Message: {2}", account.Name, fi.FullName, exp.Message)));
                }
                else
                {
                    if (exp is OutOfVolumeException)
                    {
                        // Rethrown so that the caller can stop processing when the license volume
                        // runs out.
                        throw;
                    }

                    if (exp.Message.Contains("Insufficient memory"))
                    {
                        // Counts failures whose message contains "Insufficient memory"; the
                        // counter is shared on BaseImporter.
                        BaseImporter.OutOfMemoryExceptionCounter++;
                    }
                    // The exception is added only when the process has none yet, so exceptions
                    // recorded earlier by activities are kept.
                    if (docProcess.Exceptions==null || !docProcess.Exceptions.Any())                    
                    {
                       docProcess.AddException(new ProcessException(new ActivityContainer(), exp));                           
                    }
                    if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                    {                        
                        docProcess.AddException(new ProcessException(new ActivityContainer(), exp));
                    }
                                                            
                    // Without a selected workflow the import is finalized as having no rule;
                    // otherwise the normal finalize runs, both marked as failed.
                    if (docProcess.SelectedWorkflow == null)
                    {
                        FinalizeImportNoRule(docProcess, true);
                    }
                    else
                    {
                        FinalizeProcess(docProcess, true);
                    }

                    progress.Report(new ProgressMessage(string.Format("Error processing account '{0}' with file '{1}'. Message: {2}", account.Name, fi.FullName, exp.Message), exp, null,
                                   false));
                    // In service mode each caught failure also triggers a global error mail with
                    // the process and account.
                    BaseImporter.SendGlobalErrorMailOther(exp, docProcess, account);
                }
                // Every caught failure returns false, in test mode as well.
                return false;
            }           
        }

        /// <summary>
        /// Deletes the processed source objects. For XML triggers it deletes the trigger file and
        /// the original imported files; otherwise it deletes the current file, folder or file group
        /// and clears their .bsy markers.
        /// </summary>
        public void DeleteBatch(BaseDocumentProcess docProcess)
        {
            // The handler gets the progress, the token and the process id for its folder and
            // state-file operations.
            FileSystemHandler sys = new FileSystemHandler(progress, ct, docProcess.ProcessId);


            // The last assignment below wins: a folder overrides a file, and with a group the
            // variable ends on the last group file's marker.
            string bsyFileName = "";
            int processId = docProcess.ProcessId;

            if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
            {
                //Check if the file is a current file that was handled
                if (docProcess.CurrentFile != null)
                {
                    bsyFileName = docProcess.CurrentFile.FullName + ".bsy";
                }

                if (docProcess.CurrentFolder != null)
                {
                    bsyFileName = docProcess.CurrentFolder.FullName + ".bsy";
                }

                if (docProcess.CurrentFileGroup != null)
                {
                    foreach (CEFileInfo fi in docProcess.CurrentFileGroup)
                    {
                        bsyFileName = fi.FullName + ".bsy";
                        if (File.Exists(bsyFileName))
                        {
                            // When a group is present, each group file's marker is deleted here,
                            // and the single-object branch below is skipped.
                            File.Delete(bsyFileName);
                        }
                    }
                }
                else
                {
                    if (File.Exists(bsyFileName))
                    {
                        File.Delete(bsyFileName);
                    }
                }
            }
            else
            {
                // For XML triggers the trigger file is deleted before any deletion messages are
                // reported.
                File.Delete(docProcess.CurrentFile.FullName);
            }

            //Normal file
            if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
            {
                if (docProcess.CurrentFile != null)
                {
                    // The parent is taken before deleting so its emptiness can be checked
                    // afterwards.
                    DirectoryInfo parent = Directory.GetParent(docProcess.CurrentFile.FullName);

                    progress.Report(new ProgressMessage("Deleting file from folder: " + docProcess.CurrentFile.FullName, processId));
                    // Clear the state               
                    File.Delete(docProcess.CurrentFile.FullName);
                    // Given the .bsy name computed above for the current object.
                    sys.ClearStateFiles(bsyFileName);
                    docProcess.ObjectDeleted = true;

                    //Option ROLE 274 - Check if folder should be deleted
                    if (docProcess.AccountSettings.RemoveEmptyParentFolder && parent.GetFileSystemInfos().Count() == 0 && !docProcess.AccountSettings.HostName.Equals(parent.FullName) )
                    {
                        // The parent is deleted only when the option is on, the parent is empty,
                        // and it is not the account's HostName; Delete(false) is not recursive.
                        parent.Delete(false);
                    }
                }

                if (docProcess.CurrentFolder != null)
                {
                    progress.Report(new ProgressMessage("Deleting folder: " + docProcess.CurrentFolder.FullName, processId));

                    // A folder is deleted only when it has no subfolders; otherwise it is reported
                    // with an exception, stays in place, and ObjectDeleted is not set.
                    if (Directory.EnumerateDirectories(docProcess.CurrentFolder.FullName).Count() == 0) //Only folders with no subfolders should be deleted
                    {
                        sys.DeleteFolder(docProcess.CurrentFolder.FullName);
                        sys.ClearStateFiles(bsyFileName);
                        docProcess.ObjectDeleted = true;
                    }
                    else
                    {
                        var msg = "Folder '" + docProcess.CurrentFolder.FullName + "' contains subfolders and will not be deleted";
                        progress.Report(new ProgressMessage(msg, new Exception(msg), docProcess, true));
                    }
                }

                if (docProcess.CurrentFileGroup != null)
                {
                    foreach (CEFileInfo fi in docProcess.CurrentFileGroup)
                    {
                        progress.Report(new ProgressMessage("Deleting file from group: " + fi.FullName, processId));
                        // Each group file is deleted and its own marker cleared, one at a time.
                        File.Delete(fi.FullName);
                        sys.ClearStateFiles(fi.FullName + ".bsy");
                        docProcess.ObjectDeleted = true;
                    }
                }
            }
            else//XML file
            {
                // The parent of the XML trigger file is the one checked for removal afterwards.
                DirectoryInfo parent = Directory.GetParent(docProcess.CurrentFile.FullName);
                progress.Report(new ProgressMessage("Deleting imported files", processId));
                File.Delete(docProcess.CurrentFile.FullName);
                //delete all imported attachments                       

                foreach (WorkflowDocument wrkDoc in docProcess.OriginalImportedFiles)
                {
                    // Only original names that have an extension are deleted; names without one
                    // are skipped.
                    if (!String.IsNullOrEmpty(Path.GetExtension(wrkDoc.OriginalFileName)))
                        File.Delete(wrkDoc.OriginalFileName);
                }
                // Set without checking whether each attachment delete succeeded.
                docProcess.ObjectDeleted = true;

                //Option ROLE 274 - Check if folder should be deleted
                if (docProcess.AccountSettings.RemoveEmptyParentFolder && parent.GetFileSystemInfos().Count() == 0 && !docProcess.AccountSettings.HostName.Equals(parent.FullName))
                {
                    // The same empty-parent rule as for normal files, applied to the XML file's
                    // folder.
                    parent.Delete(false);
                }
            }
        }
    }
}
