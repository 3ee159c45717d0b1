/*
 * Keeps a SQL database in step with the import pipeline through Entity Framework Core. It records
 * each imported object and the Process row that follows it through upload, rule matching and
 * workflow activities, adding a ProcessStep for each stage. It moves finished processes into the
 * statistics tables, mirrors the loaded configuration's project, accounts, containers, workflows
 * and profiles, and purges old rows and archived files. Most methods open a short-lived
 * SqlDbContext, load rows, change them and call SaveChanges; a few accept a caller's context and
 * dispose only one they created. Shared state is the static Global and the BaseDocumentProcess,
 * whose ImportedObjectId and EntityProcess are written back for later calls.
 */
using CEStructures;
using CECommon;
using CECommon.Structures;
using CECommon.Interfaces;
using CEImport.Settings;
using System.Security.Cryptography;
using System.Reflection;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Diagnostics;
using CEImport.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using CECallbacks;
using Process = CECommon.Structures.Process;

namespace CEImport
{
    /// <summary>
    /// Every public method here stands alone and opens its own context unless one is passed in. The
    /// order of calls still matters: the step-logging methods look up the Process by
    /// docProcess.ProcessId with Single, so that process row must already exist. Most failures are
    /// rethrown as UpdateDbException or FailedDatabaseConnectionException with the text of an inner
    /// exception. Concurrency conflicts are often turned into a false, null or negative return
    /// value instead.
    /// </summary>
    public class ReportDataHandler
    {

        #region declarations and constructors
        /// <summary>
        /// Receives progress text from GetAllExternalProcesses, from both purge methods and from
        /// the callback notifications. It stays null when the parameterless constructor is used, so
        /// those paths need the three-argument constructor.
        /// </summary>
        protected IProgress<ProgressMessage> progress;
        /// <summary>
        /// Checked only by PurgeDatabase and PurgeArchivedFiles. With the parameterless constructor
        /// it is the default token, which never reports cancellation.
        /// </summary>
        protected CancellationToken ct;

        /// <summary>
        /// Stores the populator, the progress sink and the cancellation token. Nothing else is set
        /// up here; each method opens its own database context when it is called.
        /// </summary>
        public ReportDataHandler(FieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            Pop = pop;
            this.progress = progress;
            this.ct = ct;
        }

        /// <summary>
        /// Leaves Pop, progress and ct at their defaults. This suits callers that use only the
        /// plain database methods and never report progress.
        /// </summary>
        public ReportDataHandler() { }

        #endregion

        #region public properties

        public FieldPopulator Pop { get; }

        #endregion

        #region local methods


        /// <summary>
        /// Uses the connection string stored in the settings unchanged. Methods that need several
        /// open result sets call the two-argument overload instead, passing an extended string.
        /// </summary>
        protected SqlDbContext GetDbContext(DataBaseSettings dbSettings)
        {
             return GetDbContext(dbSettings, dbSettings.ConnectionString);
        }

        /// <summary>
        /// The options are created without a provider. The connection string reaches the context
        /// only through ConnString, which is why callers can append
        /// ";MultipleActiveResultSets=True". The caller owns the returned context and must dispose
        /// it.
        /// </summary>
        protected SqlDbContext GetDbContext(DataBaseSettings dbSettings, string connectionString)
        {

            // Create context
            DbContextOptions<SqlDbContext> dbContextOptions = new();

            SqlDbContext context = new(dbContextOptions) { ConnString = connectionString };

            return context;
        }

        /// <summary>
        /// Records who last touched a process, counting only real user activity. Monitor entries,
        /// blank users and any user name containing "Service_" are ignored. For example,
        /// "Service_Import02" leaves LastActiveUser unchanged, while "clerk1" replaces it. Both
        /// arguments must be non-null or nothing happens.
        /// </summary>
        private static void SetLastActiveUser(Process? process, ProcessStep? step)
        {
            if (process == null || step == null)
            {
                return;
            }
            if (step.ActivityType == ActivityTypes.MonitorAction || string.IsNullOrWhiteSpace(step.User) || step.User.Contains("Service_"))
            {
                return;
            }
            process.LastActiveUser = step.User;
        }

        #endregion

        #region Service methods

        /// <summary>
        /// Updates the state of the service
        /// </summary>
        /// <param name="state">the initiated state of the service</param>
        /// <exception cref="FailedDatabaseConnectionException">Custom Exception</exception>
        public void UpdateServiceState(DataBaseSettings dbSettings, CECommon.Structures.ServiceStates state)
        {
            // Loads the row of the service this process runs as (Global.ActiveServiceId) and
            // stamps the new state. Both the log and monitor timestamps are set to now. If no row
            // exists, First throws and the catch turns it into FailedDatabaseConnectionException,
            // so a missing service row looks the same as a connection failure.
            try
            {

                using SqlDbContext context = GetDbContext(dbSettings);

                Services s = context.Services.Where(p => p.Id == Global.ActiveServiceId).First();

                s.State = state;
                s.LastLogUpdated = DateTime.Now;
                s.LastMonitorUpdated = DateTime.Now;

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                // The loop follows InnerException down to the innermost exception. The exception
                // thrown afterwards carries the message of that innermost exception.
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the row for Global.ActiveServiceId. The explicit not-found exception is thrown
        /// inside the try, so callers see it wrapped as FailedDatabaseConnectionException, like any
        /// database error.
        /// </summary>
        public Services GetActiveServiceSettings(DataBaseSettings dbSettings)
        {
            try
            {

                using SqlDbContext context = GetDbContext(dbSettings);

                Services? service = context.Services.Where(p => p.Id == Global.ActiveServiceId)
                    .FirstOrDefault();

                if (service == null)
                {
                    throw new Exception($"Service with serviceId {Global.ActiveServiceId} not found");
                }

                return service;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads every service row together with its ActivatedProject. The Include keeps the
        /// project usable after the context is disposed at the end of the method. Select(p =&gt; p)
        /// passes the rows through unchanged.
        /// </summary>
        public List<Services> GetAllServices(DataBaseSettings dbSettings)
        {
            try
            {

                using SqlDbContext context = GetDbContext(dbSettings);

                return context.Services.Select(p => p)
                    .Include(q => q.ActivatedProject).ToList();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new FailedDatabaseConnectionException("Error connecting to Brateria database: " + ex.Message);
            }
        }

        /// <summary>
        /// Claims an imported object for this service before processing starts. It returns (true,
        /// 0) when the object is new or may be taken. It returns (false, Id) when an unfinished
        /// process holds the object, and (false, -1) when another service holds it without an open
        /// process. A concurrency conflict gives (false, -2). A failure while building a new row
        /// gives (false, 0). Any other error becomes UpdateDbException.
        /// </summary>
        public (bool Result, int ProcessId) LogInitialObject(DataBaseSettings dbSettings, IImportInfo importInfo)
        {
            // The as-cast gives null for any other IImportInfo implementation. The first access to
            // mi inside the try then throws, and that error surfaces as UpdateDbException.
            ImportInfo mi = importInfo as ImportInfo;
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                string? internalName = null;
                ImportedObject? entity = null;

                // Chooses the key used to find an earlier row for the same object. Mail messages
                // use their message id. Files, folders and triggers use their full path plus a
                // date. PST files use the PST path plus a date.
                switch (mi.ObjectType)
                {
                    case ImportObjectTypes.MailMessage:
                    case ImportObjectTypes.MailMessageReply:
                        // Mail messages and replies match on MessageID and object type only, so a
                        // message seen again always finds its earlier row.
                        entity = context.ImportedObjects.Where(p => p.Name.Equals(mi.MessageID) && p.ObjectType == mi.ObjectType).OrderBy(p=>p.Name)
                            .Include(p => p.Processes).FirstOrDefault();
                        internalName = mi.MessageID;
                        break;
                    case ImportObjectTypes.File:
                    case ImportObjectTypes.EmailMessage:
                    case ImportObjectTypes.Folder:
                    case ImportObjectTypes.StuurXmlTrigger:
                        // Uses the full file name, or the folder name when the file name is empty.
                        // A row matches only if its DateReceived equals the incoming one. It also
                        // matches if it has no DateReceived and its DateLastModified equals the
                        // incoming DateCreated, which is the value this method stores for new
                        // rows. A re-imported file with changed dates is therefore treated as a
                        // new object.
                        var fileName = (string.IsNullOrEmpty(mi.FileNameFull) ? mi.FolderNameFull : mi.FileNameFull);
                        entity = context.ImportedObjects.Where(p => p.Name.Equals(fileName) && p.ObjectType == mi.ObjectType
                            && (p.DateReceived == mi.DateReceived || (p.DateReceived == null && p.DateLastModified == mi.DateCreated))
                            ).OrderBy(p => p.Name).Include(p => p.Processes).FirstOrDefault();
                        internalName = fileName;
                        break;
                    case ImportObjectTypes.EmailMessageAttachment:
                        // Attachments are never looked up. Each call inserts a fresh row named
                        // after the MessageID.
                        entity = null;
                        internalName = mi.MessageID;
                        break;
                    case ImportObjectTypes.PST:
                        var pstName = mi.PstFileNameFull;
                        entity = context.ImportedObjects.Where(p => p.Name.Equals(pstName) && p.ObjectType == mi.ObjectType
                            && (p.DateReceived == mi.DateReceived || (p.DateReceived == null && p.DateLastModified == mi.DateCreated))
                            ).OrderBy(p => p.Name).Include(p => p.Processes).FirstOrDefault();
                        internalName = pstName;
                        break;
                    // Types such as AdHocExternal are not handled here. The exception is caught
                    // below and rethrown as UpdateDbException.
                    default:
                        throw new Exception("Unhandled import object type: " + mi.ObjectType);
                }

                if (entity == null)
                {
                    try
                    {
                        // From and Subject are stored only when the database settings allow it;
                        // otherwise they stay null. The new row is immediately claimed by this
                        // service through LastAccessed and ActiveServiceId.
                        entity = new ImportedObject()
                        {
                            Name = internalName,
                            UniqueUri = mi.UniqueUri,
                            From = dbSettings.IsStoreInfoFrom ? mi.From : null,
                            Subject = dbSettings.IsStoreInfoSubject ? mi.Subject : null,
                            To = mi.To,
                            Size = mi.Size,
                            UserName = mi.User,
                            ParentFolder = mi.ParentMailFolder,
                            ObjectType = mi.ObjectType,
                            LastAccessed = DateTime.Now,
                            ActiveServiceId = Global.ActiveServiceId
                        };
                        // A default DateTime means the date is unknown, so the column is left
                        // null. This is what makes the fallback date comparison in the file and
                        // PST lookups apply.
                        if (!mi.DateReceived.Equals(default(DateTime)))
                            { entity.DateReceived = mi.DateReceived; }
                            // When DateModified is set, DateLastModified receives DateCreated.
                            // That is the same value the file and PST lookups compare
                            // DateLastModified against on the next import.
                            if (!mi.DateModified.Equals(default(DateTime)))
                            { entity.DateLastModified = mi.DateCreated; }
                            context.ImportedObjects.Add(entity);
                    }
                    catch(Exception ex) 
                    {
                        return (false, 0);
                    }
                }
                else
                {
                    // Any process of this object that has not finished counts as a lock. Its Id is
                    // returned to the caller as the second tuple value.
                    Process? userLockedProc = entity.Processes.FirstOrDefault(p => !p.ProcessFinished);
                    // With no open process, the object can be taken when it was never accessed, is
                    // already held by this service, or is held by no service. For example, a row
                    // held by service 3 with LastAccessed set is refused to service 5 with (false,
                    // -1). The same row with a null ActiveServiceId is taken over.
                    if (userLockedProc == null && (entity.LastAccessed == null || entity.ActiveServiceId == Global.ActiveServiceId || entity.ActiveServiceId == null))
                    {
                        entity.LastAccessed = DateTime.Now;
                        entity.ActiveServiceId = Global.ActiveServiceId;
                    }
                    else
                    {
                        return (false, userLockedProc?.Id??-1);
                    }
                }
                // Saves either the insert or the claim. A concurrent change to the same row raises
                // DbUpdateConcurrencyException, which is reported as (false, -2).
                context.SaveChanges();

                return (true, 0);
            }
            catch (DbUpdateConcurrencyException)
            {
                return (false, -2);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }
               
        /// <summary>
        /// Inserts a new imported object without looking for an earlier one, and returns (true, new
        /// Id). The name is always MessageID, whatever the object type. Errors are handled as in
        /// LogInitialObject. The returned Id is what LogInitialProcess expects in
        /// docProcess.ImportedObjectId when it runs in fast mode.
        /// </summary>
        public (bool, int) LogInitialObjectFast(DataBaseSettings dbSettings, IImportInfo importInfo)
        {
            ImportInfo mi = importInfo as ImportInfo;

            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                ImportedObject? entity = null;

                // entity is always null at this point, so the insert branch always runs.
                if (entity == null)
                {
                    try
                    {
                        entity = new ImportedObject()
                        {
                            Name = mi.MessageID,
                            UniqueUri = mi.UniqueUri,
                            From = dbSettings.IsStoreInfoFrom ? mi.From : null,
                            Subject = dbSettings.IsStoreInfoSubject ? mi.Subject : null,
                            To = mi.To,
                            Size = mi.Size,
                            UserName = mi.User,
                            ParentFolder = mi.ParentMailFolder,
                            ObjectType = mi.ObjectType,
                            LastAccessed = DateTime.Now,
                            ActiveServiceId = Global.ActiveServiceId
                        };
                        if (!mi.DateReceived.Equals(default(DateTime)))
                        { entity.DateReceived = mi.DateReceived; }
                        if (!mi.DateModified.Equals(default(DateTime)))
                        { entity.DateLastModified = mi.DateCreated; }
                        context.ImportedObjects.Add(entity);
                    }
                    catch (Exception ex)
                    {
                        return (false, 0);
                    }
                }
                context.SaveChanges();

                // Entity Framework fills entity.Id with the database-generated key during
                // SaveChanges, so the returned Id is the new row's key.
                return (true, entity.Id);
            }
            catch (DbUpdateConcurrencyException)
            {
                return (false, -2);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }
        
        /// <summary>
        /// Creates or updates the Process row for docProcess and links it to its project, account,
        /// workflow and execution container. In normal mode it finds the imported object again with
        /// First, so LogInitialObject must have inserted it; a missing row throws. In fast mode it
        /// only sets ImportedObjectId from docProcess. It returns true on success and rethrows any
        /// exception unchanged.
        /// </summary>
        public bool LogInitialProcess(DataBaseSettings dbSettings, IImportInfo importInfo, BaseDocumentProcess docProcess, bool isRuleMatchPending, bool isFastMode = false)
        {
            ImportInfo mi = importInfo as ImportInfo;
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                BaseAccountSettings mailAccount = docProcess.AccountSettings;
                
                ImportedObject? entity = null;
                if (!isFastMode)
                {
                    switch (mi.ObjectType)
                    {
                        case ImportObjectTypes.MailMessage:
                        case ImportObjectTypes.MailMessageReply:
                            entity = context.ImportedObjects
                            .Where(p => p.Name.Equals(mi.MessageID) && p.ObjectType == mi.ObjectType).OrderBy(p => p.Name)
                            .First();
                            break;
                        case ImportObjectTypes.File:
                        case ImportObjectTypes.EmailMessage:
                        case ImportObjectTypes.Folder:
                        case ImportObjectTypes.StuurXmlTrigger:
                            // The file or folder name is lowercased before it is compared with the
                            // stored name.
                            var fileName = (string.IsNullOrEmpty(mi.FileNameFull) ? mi.FolderNameFull : mi.FileNameFull).ToLower();
                            entity = context.ImportedObjects
                            .Where(p => p.Name.Equals(fileName) && p.ObjectType == mi.ObjectType
                            && (p.DateReceived == mi.DateReceived || (p.DateReceived == null && p.DateLastModified == mi.DateCreated))
                            ).OrderBy(p => p.Name)
                            .First();
                            break;
                        case ImportObjectTypes.EmailMessageAttachment:
                            entity = context.ImportedObjects
                            .Where(p => p.Name.Equals(mi.MessageID) && p.ObjectType == mi.ObjectType).OrderBy(p => p.Name)
                            .First();
                            break;
                        case ImportObjectTypes.AdHocExternal:
                            // Ad-hoc external objects are found by the Id the caller already
                            // stored in docProcess.ImportedObjectId, not by name.
                            entity = context.ImportedObjects.Where(p => p.Id == docProcess.ImportedObjectId).OrderBy(p => p.Name)
                            .First();
                            break;
                        case ImportObjectTypes.PST:
                            entity = context.ImportedObjects
                            .Where(p => p.Name.Equals(mi.PstFileNameFull)
                            && p.ObjectType == mi.ObjectType).OrderBy(p => p.Name)
                            .First();
                            break;
                        default:
                            throw new Exception("Unhandled import object type: " + mi.ObjectType);
                    }
                }

                // Single requires exactly one project row for the loaded configuration id.
                // SynchronizeDatabase creates that row.
                int projectId = context.Projects
                        .Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId)).Select(p => p.Id)
                        .Single();

                // A missing current mail user gives an empty user name and an empty mailbox. The
                // mailbox is lowercased so it can be compared with the lowercased stored mailbox
                // below.
                string mailUsername = docProcess.CurrentMailAccountUser?.UserName??"";
                string mailAccountMailbox = (docProcess.CurrentMailAccountUser?.MailboxFilled ?? "").ToLower();
                
                var mailAccountHostId = mailAccount.HostName.ToLower();

                // Matches on host (case-insensitive), account guid and mailbox. A blank stored
                // mailbox and a blank current mailbox count as equal. SingleOrDefault gives 0 when
                // nothing matches and throws when several rows match.
                var accountId = context.Accounts.OrderBy(p => p.AccountHost)
                    .Where(p => p.AccountHost.ToLower() == mailAccountHostId && p.AccountGuid == mailAccount.Id 
                    && ((string.IsNullOrWhiteSpace(p.AccountMailbox) && string.IsNullOrWhiteSpace(mailAccountMailbox))||p.AccountMailbox.ToLower() == mailAccountMailbox))
                    .Select(p => p.Id).SingleOrDefault();

                // When nothing matches by host name, the lookup is repeated with HostNameAlias,
                // compared exactly. Single throws if this also finds nothing, so every process
                // must resolve to exactly one account row.
                if (accountId == 0)
                {
                    accountId = context.Accounts.OrderBy(p => p.AccountHost)
                    .Where(p => p.AccountHost == mailAccount.HostNameAlias && p.AccountGuid == mailAccount.Id
                    && ((string.IsNullOrWhiteSpace(p.AccountMailbox) && string.IsNullOrWhiteSpace(mailAccountMailbox)) || p.AccountMailbox.ToLower() == mailAccountMailbox))
                    .Select(p => p.Id).Single();
                }

                Workflows? wf = null;
                // A workflow is linked only for execution containers that run a workflow; other
                // containers leave Workflow null.
                if (mailAccount.SelectedExecutionContainer?.ActivitySettings is Workflow)
                {
                    // First throws when the workflow guid has no row. SynchronizeDatabase must
                    // have stored the workflow before processes can reference it.
                    wf = context.Workflows.OrderBy(p => p.ObjectGuid).Where(p => p.ObjectGuid == mailAccount.SelectedExecutionContainer.ActivitySettingsId)
                    .First();
                }
                
                ExecutionContainers? exec = null;

                // The container row is looked up by the selected container's guid and also throws
                // if absent. Without a selected container the process keeps a null
                // ExecutionContainer.
                if (mailAccount.SelectedExecutionContainer != null)
                {
                    exec = context.ExecutionContainers.OrderBy(p => p.ContainerGuid).Where(p => p.ContainerGuid == mailAccount.SelectedExecutionContainer.Id)
                        .First();
                }

                // Reads the file version of the running assembly. It is stored on the process so
                // each row shows which build handled it.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                Process? p = null;
                bool isNewProcess = false;
                // An existing process is reused only when the caller is not starting a
                // rule-match-pending pass and a ProcessId is already known. For example, ProcessId
                // 0 or isRuleMatchPending true always adds a new Process row.
                if (!isRuleMatchPending & docProcess.ProcessId != 0)
                {
                    p = context.Processes.Where(p => p.Id == docProcess.ProcessId)
                        .Single();
                }
                else
                {
                    p = new Process();
                    isNewProcess = true;
                }
                
                // Builds "rules >> container". For example, RulesString "R1;R2" and container
                // "Archive" give "R1;R2 >> Archive". A missing Info or container leaves that side
                // empty.
                p.MatchedRules = docProcess.Info?.RulesString + " >> " + exec?.Name;
                p.ExecutionContainer = exec;
                p.Workflow = wf;
                p.ProjectId = projectId;
                p.InitProcessAction = docProcess.InitProcessAction;
                // Notes longer than 1000 characters are cut to their first 999. A 1500-character
                // note is stored as 999 characters; a note of exactly 1000 is stored whole.
                p.ProcessNote = docProcess.InitProcessNote != null && docProcess.InitProcessNote.Length > 1000 ? docProcess.InitProcessNote?[..999] : docProcess.InitProcessNote;
                p.StartDownloadTime = docProcess.StartDownloadTime;
                p.StartProcessTime = docProcess.StartProcessTime;
                // An end time still at the DateTime default means it was never set, so the current
                // time is stored instead.
                p.EndDownloadTime = docProcess.EndDownloadTime.Equals(default(DateTime)) ? DateTime.Now : docProcess.EndDownloadTime;
                p.EndProcessTime = docProcess.EndProcessTime.Equals(default(DateTime)) ? DateTime.Now : docProcess.EndProcessTime;
                p.LastUpdateTime = DateTime.Now;
                p.AccountId = accountId;
                p.ServerId = Global.ActiveServiceId;
                p.SrcMailFolder = mi.ParentMailFolder;
                p.ProcMailFolder = docProcess.ProcessingMailFolder;
                p.LicenseCount = docProcess.DocLicenseCount;
                p.AdvLicenseCount = docProcess.AdvLicenseCount;
                p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                p.PageCount = docProcess.PageCount;
                p.Version = fvi.FileVersion;
                // Fast mode sets only the foreign key, because no ImportedObject entity was
                // loaded. Normal mode assigns the loaded entity through the navigation property.
                if (isFastMode) {
                    p.ImportedObjectId = docProcess.ImportedObjectId;
                }else
                {
                    p.ImportedObject = entity;
                }                
                
                // Only the rule-match-pending case sets ProcessState here. Otherwise a reused
                // process keeps its state and a new one keeps the entity's default.
                if (isRuleMatchPending)
                {
                    p.ProcessState = ProcessStates.RuleMatchPending;
                }

                if (isNewProcess)
                {
                    context.Processes.Add(p);
                }
                
                // This save gives a new Process its database Id. The Id is available on p when it
                // is handed back through docProcess.EntityProcess.
                context.SaveChanges();

                // Outside fast mode, the claim taken by LogInitialObject is released and the
                // object's attachment rows are added.
                if (!isFastMode)
                {

                    //if start process attachments were already uploaded all should be set to null for doc updates
                    entity.ActiveServiceId = null;
                    entity.LastAccessed = null;
                    //add attachment records
                    foreach (var d in importInfo.Children.Where(p => p.MailAttachmentType == MailAttachmentTypes.Message))
                    {
                        // Each message-type child becomes an Attachments row. With attachment
                        // names allowed, "report:1.pdf" is stored as "report1.pdf" after invalid
                        // characters are removed. Otherwise only the extension ".pdf" is kept.
                        Attachments attachment = new()
                        {
                            AttachmentName = dbSettings.IsStoreInfoAttachments
                                ? RemoveInvalidPathChars(d.OriginalFileName)
                                : Path.GetExtension(RemoveInvalidPathChars(d.OriginalFileName))
                        };

                        entity.Attachments.Add(attachment);
                    }
                    // A second save writes the released claim and the attachments. The new Process
                    // was already committed by the save above.
                    context.SaveChanges();

                    //set oData Id
                    docProcess.ImportedObjectId = entity.Id;
                }

                // The tracked Process is handed back to the caller. Later calls such as
                // LogStartExternalActivity and LogDownloadProcessStep read its state from here.
                docProcess.EntityProcess = p;
            }
            catch(Exception ex) 
            {
                // Unlike the other methods, errors leave unwrapped, with their original exception
                // type.
                throw; }

           return true;
        }

        /// <summary>
        /// Finds or creates the external file index row for a file or an email message file. A new
        /// row sets mi.NeedsReindexing and mi.PropGuid. An existing row copies its stored metadata
        /// into mi. It returns the row, or null when the insert or the save hits an error or a
        /// concurrency conflict.
        /// </summary>
        public ExtInfoFile LogExtFileIndex(DataBaseSettings dbSettings, IImportInfo importInfo, BaseAccountSettings account)
        {
            ImportInfo mi = importInfo as ImportInfo;
            
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                ExtInfoFile? entity = null;
                
                string? path = null;
                // Only File and EmailMessage carry a path. Any other type throws, and the error is
                // rethrown as UpdateDbException.
                switch (mi.ObjectType)
                {
                    case ImportObjectTypes.File:
                        path = mi.FileNameFull;
                        break;
                    case ImportObjectTypes.EmailMessage:
                        path = mi.MessageFileNameFull;
                        break;
                    default:
                        throw new Exception("Unhandled ExtFileIndex object type: " + mi.ObjectType);
                }
                var filePath = path;
                // With a host alias active, the whole path is lowercased and the host name is
                // swapped for the alias. For example, "\\SRV01\Share\A.pdf" with host "srv01" and
                // alias "files" becomes "\\files\share\a.pdf". Without an alias the path keeps its
                // case.
                if(account.HostNameAliasActive)
                {
                    filePath = filePath.ToLower().Replace(account.HostName.ToLower(), account.HostNameAlias.ToLower());
                }
                // The row is matched on the exact mapped path, so UpdateExtFileIndex must map the
                // path the same way to find it again.
                entity = context.ExtInfoFiles.Where(p => p.Filepath.Equals(filePath)).FirstOrDefault();
                if (entity == null)
                {
                    try
                    {
                        entity = new ExtInfoFile()
                        {
                            Id = Guid.NewGuid(),
                            Filepath = filePath,
                            FileName = Path.GetFileName(filePath),
                            Extension = Path.GetExtension(filePath).ToLower().Replace(".", "")
                        };
                        context.ExtInfoFiles.Add(entity);
                        // The new row is saved at once so that its Id can be given to mi.PropGuid.
                        // A failed insert returns null to the caller.
                        context.SaveChanges();
                        mi.NeedsReindexing = true;

                        mi.PropGuid = entity.Id;
                    }
                    catch(Exception ex) 
                    {
                        return null;
                    }
                }else
                {
                    mi.PropAuthor = entity.MetaAuthor;
                    mi.PropTitle = entity.MetaTitle;
                    mi.PropDateLastSaved = entity.MetaDateLastChanged;
                    mi.PropDateCreated = entity.MetaDateCreated;
                    mi.PropLastSavedBy = entity.MetaLastSavedBy;
                    mi.PropGuid = entity.Id;
                }

                // Maps the stored ORF name from the alias form back to the real mirror folder,
                // lowercased, for the caller. The change is made only on the returned object; no
                // SaveChanges follows, so the row keeps the alias form.
                if(account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(entity.OrfFileName))
                {
                    entity.OrfFileName = entity.OrfFileName.ToLower().Replace(account.OrfMirrorFolderAlias.ToLower(), account.OrfMirrorFolder.ToLower());
                }
                return entity;
            }
            catch (DbUpdateConcurrencyException)
            {
                return null;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Writes extracted metadata, the ORF file name and the hash onto the index row for the
        /// object's path. The path is mapped exactly as in LogExtFileIndex. The row must already
        /// exist: a missing row throws and is rethrown as UpdateDbException. A concurrency conflict
        /// is ignored and the update is dropped.
        /// </summary>
        public void UpdateExtFileIndex(DataBaseSettings dbSettings, IImportInfo importInfo, string? orfFileName, string hash, BaseAccountSettings account)
        {
            ImportInfo mi = importInfo as ImportInfo;

            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                string? path = null;
                switch (mi.ObjectType)
                {
                    case ImportObjectTypes.File:
                        path = mi.FileNameFull;
                        break;
                    case ImportObjectTypes.EmailMessage:
                        path = mi.MessageFileNameFull;
                        break;
                    default:
                        throw new Exception("Unhandled ExtFileIndex object type: " + mi.ObjectType);
                }
                var filePath = path;
                // The host alias is applied only when it is active and non-blank. The path is
                // lowercased in the same way as in LogExtFileIndex.
                if (account.HostNameAliasActive && !string.IsNullOrWhiteSpace(account.HostNameAlias))
                {
                    filePath = filePath.ToLower().Replace(account.HostName.ToLower(), account.HostNameAlias.ToLower());
                }
                // The ORF name is stored in alias form, mirror folder replaced by alias, which
                // LogExtFileIndex reverses when it reads the row.
                if(account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(account.OrfMirrorFolderAlias) && !string.IsNullOrEmpty(orfFileName))
                {
                    orfFileName = orfFileName.ToLower().Replace(account.OrfMirrorFolder.ToLower(), account.OrfMirrorFolderAlias.ToLower());
                }
                var entity = context.ExtInfoFiles.Where(p => p.Filepath.Equals(filePath)).FirstOrDefault();
                entity.MetaAuthor = mi.PropAuthor;
                entity.MetaTitle = mi.PropTitle;
                entity.MetaDateCreated = mi.PropDateCreated;
                entity.MetaDateLastChanged = mi.PropDateLastSaved;
                entity.MetaLastSavedBy = mi.PropLastSavedBy;
                entity.OrfFileName = orfFileName;
                entity.Hash = hash;

                context.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars lists for the current platform
        /// and keeps the rest in order. For example, "a/b?.txt" becomes "ab.txt". An empty input
        /// gives an empty string.
        /// </summary>
        protected string RemoveInvalidPathChars(string s)
        {
            string outPut = "";
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in s)
            {
                if (!invalidChars.Contains(c))
                {
                    outPut += c;
                }
            }
            return outPut;
        }
        #endregion

        #region OCDbManager methods


        /// <summary>
        /// Builds the process overview rows used for monitoring. With profiles null and no id list,
        /// it returns all unfinished processes, optionally filtered by state. With profiles null
        /// and IdsToRefresh given, it returns exactly those ids, finished or not, without state
        /// filters. With profiles set, projects, accounts, execution objects and profiles are each
        /// filtered, where a list containing -1 means no filter. When running as OCServer,
        /// unfinished processes are limited to the loaded configuration's project.
        /// </summary>
        public List<ExternalProcessInfo> GetAllExternalProcesses(DataBaseSettings dbSettings, List<int> projects, List<int> accounts, List<int> executionObjects, List<int> profiles, List<int> departments, ProcessStates[] processStates, ActivityStates[] activityStates, List<int>? IdsToRefresh=null)
        {
            try
            {

                List<ExternalProcessInfo> info = new();

                using SqlDbContext context = GetDbContext(dbSettings, dbSettings.ConnectionString);

                List<Process>? processes = null;

                if (profiles == null)
                {
                    if (IdsToRefresh == null)
                    {
                        // The related rows are eager-loaded because the mapping below reads
                        // Account, Workflow, Service and ImportedObject after the query has run.
                        var query = context.Processes
                            .Include(p => p.Account)
                            .Include(p => p.Workflow)
                            .Include(p => p.Service)
                            .Include(p => p.ImportedObject)
                            .Where(p => !p.ProcessFinished && (Global.ExecutingAssembly == ExecutingAssembly.OCServer ? p.Project.ProjectGuid == Global.LoadedConfigId : true));
                        // A null state array means no state filter. An empty array matches
                        // nothing.
                        if(activityStates != null)
                        {
                            query = query.Where(p => activityStates.Contains(p.ActivityState));
                        }
                        if (processStates != null)
                        {
                            query = query.Where(p => processStates.Contains(p.ProcessState));
                        }
                        processes = query.ToList();
                    }
                    else
                    {
                        processes = context.Processes
                            .Include(p => p.Account)
                            .Include(p => p.Workflow)
                            .Include(p => p.Service)
                            .Include(p => p.ImportedObject)
                            .Where(p => IdsToRefresh.Contains(p.Id)).ToList();
                    }
                }
                else 
                {
                    var query = context.Processes
                            .Where(p => !p.ProcessFinished && (Global.ExecutingAssembly == ExecutingAssembly.OCServer ? p.Project.ProjectGuid == Global.LoadedConfigId : true));

                    // Here projects, accounts and executionObjects must be non-null lists. For
                    // example, [-1] keeps every project, while [4, 7] keeps only processes in
                    // projects 4 and 7.
                    if (!projects.Contains(-1))
                        {
                        query = query.Where(p => projects.Contains((int)p.ProjectId));
                    }
                    if (!accounts.Contains(-1))
                    {
                        query = query.Where(p => accounts.Contains((int)p.AccountId));
                    }
                    if (!executionObjects.Contains(-1))
                    {
                        // The execution-object ids are compared with WorkflowId, not with the
                        // execution container.
                        query = query.Where(p => executionObjects.Contains((int)p.WorkflowId));
                    }
                    if (!profiles.Contains(-1))
                    {
                        query = query.Where(p => profiles.Contains((int)p.ProfileId));
                    }
                    if (!profiles.Contains(-1))
                    {
                        query = query.Where(p => profiles.Contains((int)p.ProfileId));
                    }
                    if (activityStates != null) 
                    {
                        query = query.Where(p => activityStates.Contains(p.ActivityState));
                    }
                    if (processStates != null)
                    {
                        query = query.Where(p => processStates.Contains(p.ProcessState));
                    }
                    processes = query.Include(p => p.Account)
                            .Include(p => p.Workflow)
                            .Include(p => p.Service)
                            .Include(p => p.ImportedObject)
                            .ToList();
                }

                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                // Each process costs one extra query for its latest non-monitor step. That step
                // supplies the activity name, the user, the note and the document counts.
                foreach (Process item in processes)
                {                    
                    try
                    {
                        var processStepInfo = context.ProcessSteps.OrderByDescending(p => p.Id).FirstOrDefault(p => p.Process.Id == item.Id && p.ActivityType != ActivityTypes.MonitorAction);
                        //process exists?
                        if(item.ImportedObject == null)
                        {
                            continue;
                        }
                        var importObjType = item.ImportedObject.ObjectType;
                        
                        // FileName is filled only for File, EmailMessage and AdHocExternal
                        // objects. Mail messages show From and Subject instead. A null Account,
                        // StartProcessTime or LastUpdateTime throws inside this try. The catch
                        // below then reports the error and leaves that process out of the result.
                        info.Add(new ExternalProcessInfo() 
                        { 
                            ImportObjectType = item.ImportedObject.ObjectType,
                            Account = item.Account.Name,
                            AccountUserName = item.Account.AccountUserName,
                            AccountMailbox = item.Account.AccountMailbox,
                            Workflow = item.Workflow?.Name??"",
                            ActivityType = item.ActivityType,
                            ActivityName = processStepInfo?.ActivityName??"<None>",
                            AccountGroup = item.AccountGroup,
                            FileName = (importObjType == ImportObjectTypes.File || importObjType == ImportObjectTypes.EmailMessage
                                        || importObjType == ImportObjectTypes.AdHocExternal) ? item.ImportedObject.Name : "",
                            From = item.ImportedObject.From,
                            Subject = item.ImportedObject.Subject,
                            MailFolder = item.ImportedObject.ParentFolder,
                            ExternalProcessObjectPath = item.ExternalProcessObjectPath,
                            ProcessId = item.Id,
                            ActivityState = item.ActivityState,
                            ProcessState = item.ProcessState,
                            ProcessTag1 = item.ProcessTag1,
                            ProcessTag2 = item.ProcessTag2,
                            ProcessTag3 = item.ProcessTag3,
                            ProcessTag4 = item.ProcessTag4,
                            ProcessTag5 = item.ProcessTag5,
                            ProcessTagDescription = item.ProcessTagDescription,
                            ParentProcessId = item.ParentProcessId,
                            ProcessingMailFolder = item.ProcMailFolder,
                            SourceMailFolder = item.SrcMailFolder,
                            UniqueUri = item.ImportedObject.UniqueUri,
                            ProcessServer = item.Service?.HostName,
                            DateCreated = (DateTime)item.StartProcessTime,
                            IsExternalProcess = item.ProcessState == ProcessStates.ExternalDocNotFound,
                            User = processStepInfo?.User??"<None>",
                            ExternalProcessNote = processStepInfo?.Note ?? "",
                            DocumentCount = processStepInfo?.DocCountEnd??0,
                            DocumentCountError = processStepInfo?.DocCountErrEnd ?? 0,
                            NextActivityId = item.NextActivityId,
                            LastUpdateTime = ((DateTime)item.LastUpdateTime),
                            Version = item.Version,
                            Priority = item.Priority
                        });
                    }
                    catch (Exception e) 
                    {
                        // A failure for one process is reported and skipped, so one bad row does
                        // not hide the rest of the list.
                        progress.Report(new ProgressMessage($"GetAllExternalProcesses failed for process '{item.Id}': " + e));
                    }
                }

                return info;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Finds this host's service row by licensed server id, service index and service type.
        /// Single throws when there are none or several. Errors are not wrapped here.
        /// </summary>
        public int GetActiveServiceId(DataBaseSettings dbSettings, string hostName, int serviceIndex, ServiceTypes serviceType)
        {
            using SqlDbContext context = GetDbContext(dbSettings);

            return context.Services.OrderBy(p => p.ServerGuid).Where(p => p.ServerGuid == LicenseSettings.ServerId
                    && p.ServiceIndex == serviceIndex && p.ServiceType == serviceType).Select(p => p.Id).Single();
        }


        /// <summary>
        /// Returns the path of the active configuration file as "Path\Name.ocf". For example, Path
        /// "D:\Proj\Alpha" and Name "Alpha" give "D:\Proj\Alpha\Alpha.ocf". The host name is
        /// compared case-insensitively. Only a project that is set and marked IsActive qualifies;
        /// otherwise "No activated config found" is thrown.
        /// </summary>
        public string GetActivatedConfig(DataBaseSettings dbSettings, string hostName, int serviceIndex, ServiceTypes serviceType)
        {
            using SqlDbContext context = GetDbContext(dbSettings);

            // An OCServer takes the first active project of any service on the host. Other
            // executables also require their own service index and type to match.
            if (Global.ExecutingAssembly == ExecutingAssembly.OCServer)
            {
                var res = context.Services.OrderBy(p => p.ServerGuid).Where(p => p.HostName.ToLower() == hostName.ToLower()
                && p.ActivatedProject != null && p.ActivatedProject.IsActive).Select(p => p.ActivatedProject!.Path + "\\" + p.ActivatedProject!.Name + ".ocf").FirstOrDefault();
                if(res == null)
                {
                    throw new Exception("No activated config found");
                }
                return res;
            }
            else
            {
                var res = context.Services.OrderBy(p => p.ServerGuid).Where(p => p.HostName.ToLower() == hostName.ToLower()
                            && p.ServiceIndex == serviceIndex && p.ServiceType == serviceType
                            && p.ActivatedProject != null && p.ActivatedProject.IsActive).Select(p => p.ActivatedProject!.Path + "\\" + p.ActivatedProject!.Name + ".ocf").FirstOrDefault();
                if (res == null)
                {
                    throw new Exception("No activated config found");
                }
                return res;
            }                
        }

        /// <summary>
        /// Takes over a process returned from an external activity, but only if its current
        /// activity and process states are among those given. The process is set to Completing and
        /// bound to this service, and returned with its Service loaded. It returns null when
        /// nothing matches or another writer changed the row first.
        /// </summary>
        public Process? LogReturnedExternalActivity(DataBaseSettings dbSettings, int processId, ProcessStates[] processStates, ActivityStates[] activityStates)
        {            
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process? p = context.Processes.Where(p => p.Id == processId
                        && activityStates.Contains(p.ActivityState) && processStates.Contains(p.ProcessState))
                        .Include(p => p.Service)
                        .FirstOrDefault();

                if (p != null)
                {
                    p.ProcessNote = "";
                    p.ActivityState = ActivityStates.Completing;
                    p.LastUpdateTime = DateTime.Now;
                    p.ServerId = Global.ActiveServiceId;

                    context.SaveChanges();
                    return p;
                }

                return null;
            }
            catch (DbUpdateConcurrencyException)
            {
                return null;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Marks the process as failed with the given message and clears ServerId, so it is no
        /// longer bound to a service. A missing process throws and is wrapped. A concurrency
        /// conflict drops the update silently.
        /// </summary>
        public void LogReturnedBatchError(DataBaseSettings dbSettings, int processId, string errMessage)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process p = context.Processes.Where(p => p.Id == processId).First();
                                p.ProcessNote = errMessage;
                                p.ActivityState = ActivityStates.Error;
                                p.LastUpdateTime = DateTime.Now;
                                p.ServerId = null;

                                context.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Copies the external-activity state prepared on docProcess.EntityProcess onto the stored
        /// process. The profile is looked up by the activity's settings id and stays null when none
        /// matches. After the save, the process's callback is notified with InProcess. A callback
        /// failure is also rethrown as UpdateDbException, even though the database update is
        /// already committed.
        /// </summary>
        internal void LogStartExternalActivity(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, IActivityContainer act)
        {
            try
            {
                Process p = null;
                using (SqlDbContext context = GetDbContext(dbSettings))
                {
                    p = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                    p.ProcessState = docProcess.EntityProcess.ProcessState;
                    p.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;
                    p.ProcMailFolder = docProcess.ProcessingMailFolder;
                    p.Profile = context.Profiles.Where(p => p.ProfileGuid == act.ActivitySettingsId).FirstOrDefault();
                    p.IsEncrypted = docProcess.EntityProcess.IsEncrypted;
                    p.Priority = docProcess.Priority;
                    p.ActivityState = docProcess.EntityProcess.ActivityState;
                    p.ProcessTag1 = docProcess.ProcessTag1;
                    p.ProcessTag2 = docProcess.ProcessTag2;
                    p.ProcessTag3 = docProcess.ProcessTag3;
                    p.ProcessTag4 = docProcess.ProcessTag4;
                    p.ProcessTag5 = docProcess.ProcessTag5;
                    p.ProcessTagDescription = docProcess.ProcessTagDescription;
                    p.LicenseCount = docProcess.DocLicenseCount;
                    p.AdvLicenseCount = docProcess.AdvLicenseCount;
                    p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                    p.PageCount = docProcess.PageCount;
                    p.LastUpdateTime = DateTime.Now;

                    // A partial validation that was suspended overrides the activity state copied
                    // above with Suspended.
                    if (docProcess.PartialValidationSuspended)
                    {
                        p.ActivityState = ActivityStates.Suspended;
                    }
                    context.SaveChanges();
                }
                // CallbackUri was read while the context was open, so the notification can be sent
                // after the context is disposed.
                new CallBackHandler().SendProcessNotification(p.CallbackUri, docProcess.ProcessId, CallbackStates.InProcess, progress);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Records the finished upload stage as a SessionFinished step and copies the current
        /// process values. The step uses the fixed id that RollBackToLastState skips, so an upload
        /// step is never used as a rollback point. stateObjectPath is stored on both the process
        /// and the step.
        /// </summary>
        public void LogDownloadProcessStep(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, string user, string? stateObjectPath = null)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process? p = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                p.ProcessState = docProcess.EntityProcess.ProcessState;
                p.ActivityState = ActivityStates.SessionFinished;
                p.Priority = docProcess.EntityProcess.Priority;
                
                p.NextActivityId = docProcess.NextActivityId;
                // The next activity's name is looked up in the selected workflow. It is "" when
                // there is no workflow or no activity with that id.
                p.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p=>p.Id==docProcess.NextActivityId)?.Name??"";
                p.ProcessNote = docProcess.EntityProcess.ProcessNote;
                p.ExternalProcessObjectPath = stateObjectPath;
                p.LicenseCount = docProcess.DocLicenseCount;
                p.AdvLicenseCount = docProcess.AdvLicenseCount;
                p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                p.PageCount = docProcess.PageCount;
                p.LastUpdateTime = DateTime.Now;
                p.ProcessTag1 = docProcess.ProcessTag1;
                p.ProcessTag2 = docProcess.ProcessTag2;
                p.ProcessTag3 = docProcess.ProcessTag3;
                p.ProcessTag4 = docProcess.ProcessTag4;
                p.ProcessTag5 = docProcess.ProcessTag5;
                p.ProcessTagDescription = docProcess.ProcessTagDescription;
 
                //Add activity steps
                ProcessStep upload = new()
                {
                    DocCountStart = docProcess.Info.ObjectType == ImportObjectTypes.MailMessage || docProcess.Info.ObjectType == ImportObjectTypes.MailMessageReply
                    || docProcess.Info.ObjectType == ImportObjectTypes.StuurXmlTrigger ? 1 : docProcess.Info.Children.Count,
                    DocCountEnd = docProcess.Info.ObjectType == ImportObjectTypes.MailMessage || docProcess.Info.ObjectType == ImportObjectTypes.MailMessageReply
                    || docProcess.Info.ObjectType == ImportObjectTypes.StuurXmlTrigger ? 1 : docProcess.Info.Children.Count,
                    DocCountErrStart = 0,
                    DocCountErrEnd = 0,
                    ActivityName = "Upload",
                    ActivityId = new Guid("22222222-2222-2222-2222-222222222222"),
                    StartProcessTime = docProcess.StartDownloadTime,
                    EndProcessTime = docProcess.EndDownloadTime,
                    State = ActivityStates.SessionFinished,
                    User = user,
                    ObjectPath = stateObjectPath
                };
                p.ProcessSteps.Add(upload);
                SetLastActiveUser(p, upload);

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Records the finished rule-matching stage as a SessionFinished step with the current
        /// export and error document counts. Its fixed activity id is the same one that
        /// LogRuleMatchPending stores as the next activity.
        /// </summary>
        public void LogRuleMatchProcessStep(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, string user, string? stateObjectPath = null)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process? p = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                p.ProcessState = docProcess.EntityProcess.ProcessState;
                p.ActivityState = ActivityStates.SessionFinished;
                p.Priority = docProcess.EntityProcess.Priority;

                p.NextActivityId = docProcess.NextActivityId;
                p.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name??"";
                p.ProcessNote = docProcess.EntityProcess.ProcessNote;
                p.ExternalProcessObjectPath = stateObjectPath;
                p.LicenseCount = docProcess.DocLicenseCount;
                p.AdvLicenseCount = docProcess.AdvLicenseCount;
                p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                p.PageCount = docProcess.PageCount;
                p.LastUpdateTime = DateTime.Now;

                //Add activity steps
                ProcessStep ruleMatch = new()
                {
                    DocCountStart = docProcess.AllExportDocumentsAll.Count(),
                    DocCountEnd = docProcess.AllExportDocumentsAll.Count(),
                    DocCountErrStart = docProcess.AllExportDocumentsError.Count(),
                    DocCountErrEnd = docProcess.AllExportDocumentsError.Count(),
                    ActivityName = "RuleMatching",
                    ActivityId = new Guid("11111111-1111-1111-1111-111111111111"),
                    StartProcessTime = docProcess.StartRuleMatchTime,                    
                    EndProcessTime = docProcess.EndRuleMatchTime,
                    State = ActivityStates.SessionFinished,
                    User = user,
                    ObjectPath = stateObjectPath
                };
                p.ProcessSteps.Add(ruleMatch);
                SetLastActiveUser(p, ruleMatch);

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }
        
        /// <summary>
        /// Opens a step for an activity that is starting and moves the process into it. A passed-in
        /// context is used and left open; otherwise a new one is created and disposed in finally.
        /// The new step has no end time unless isManual. docProcess.EntityProcess is replaced with
        /// the updated row.
        /// </summary>
        public void LogStartProcessStep(SqlDbContext dbContext, DataBaseSettings dbSettings, BaseDocumentProcess docProcess, IActivityContainer act, string user, bool isManual, string? stateObjectPath = null)
        {
            SqlDbContext? context = null;
            try
            {
                if(dbContext != null)
                {
                    context = dbContext;
                }else
                {
                    context = GetDbContext(dbSettings);
                }

                Process? p = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                p.ProcessState = docProcess.EntityProcess.ProcessState;
                // A process that was suspended stays suspended. Every other state becomes
                // ActivityCompleting.
                p.ActivityState = docProcess.EntityProcess.ActivityState == ActivityStates.Suspended ? ActivityStates.Suspended : ActivityStates.ActivityCompleting;
                p.ActivityType = act.ActivityType;
                p.Priority = docProcess.EntityProcess.Priority;
                
                p.NextActivityId = docProcess.NextActivityId;
                p.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name??"";
                p.ProcessNote = docProcess.EntityProcess.ProcessNote;
                p.ExternalProcessObjectPath = stateObjectPath;
                p.ProcessTag1 = docProcess.ProcessTag1;
                p.ProcessTag2 = docProcess.ProcessTag2;
                p.ProcessTag3 = docProcess.ProcessTag3;
                p.ProcessTag4 = docProcess.ProcessTag4;
                p.ProcessTag5 = docProcess.ProcessTag5;
                p.ProcessTagDescription = docProcess.ProcessTagDescription;
                p.LicenseCount = docProcess.DocLicenseCount;
                p.AdvLicenseCount = docProcess.AdvLicenseCount;
                p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                p.PageCount = docProcess.PageCount;
                p.LastUpdateTime = DateTime.Now;
                
                // ProcessState is forced to InProcess except for route actions and for processes
                // restarted, rerouted, reprocessed or in review failure. Those keep the state
                // copied above.
                if (act.ActivityType != ActivityTypes.RouteAction && p.ProcessState != ProcessStates.RestartArchive && p.ProcessState != ProcessStates.RerouteArchive
                    && p.ProcessState != ProcessStates.ReprocessArchive && p.ProcessState != ProcessStates.ReviewFailed)
                {
                    p.ProcessState = ProcessStates.InProcess;
                }
                //Add activity steps
                ProcessStep docImport = new()
                {
                    DocCountStart = docProcess.AllExportDocumentsAll.Where(p => !p.IsProcessCompleted).Count(),
                    DocCountEnd = docProcess.AllExportDocumentsAll.Where(p => !p.IsProcessCompleted).Count(),
                    DocCountErrStart = docProcess.AllExportDocumentsError.Count(),
                    DocCountErrEnd = docProcess.AllExportDocumentsError.Count(),
                    ActivityName = act.Name,
                    ActivityId = act.Id,
                    ActivityType = act.ActivityType,
                    StartProcessTime = DateTime.Now,                    
                    State = ActivityStates.ActivityCompleting,
                    User = user,
                    ObjectPath = stateObjectPath
                };
                p.ProcessSteps.Add(docImport);
                SetLastActiveUser(p, docImport);

                // A manual step is closed at once: its end time equals its start time and its end
                // count equals its start count.
                if (isManual)
                {
                    docImport.EndProcessTime = docImport.StartProcessTime;
                    docImport.DocCountEnd = docImport.DocCountStart;
                }

                context.SaveChanges();

                docProcess.EntityProcess = p;
            }
            catch(Exception ex) 
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                // Only a context created here is disposed. A context passed in by the caller stays
                // open for further calls.
                if(dbContext == null)
                {
                    context.Dispose();
                }
            }
           
        }

        /// <summary>
        /// Closes the latest step of the process and sets its final state, priority, next activity
        /// and licence counts. stepState goes to the step and procState to the process. A passed-in
        /// context is used and left open. docProcess.EntityProcess is replaced with the updated
        /// row.
        /// </summary>
        public void LogEndProcessStep(SqlDbContext dbContext, DataBaseSettings dbSettings, BaseDocumentProcess docProcess, ActivityStates stepState, ActivityStates procState, string note = null, bool isExternalState = false, bool allowLastStepMonitor=false)
        {
            SqlDbContext? context = null;
            try
            {
                if (dbContext != null)
                {
                    context = dbContext;
                }
                else
                {
                    context = GetDbContext(dbSettings);
                }

                Process orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                if (docProcess.EntityProcess != null && docProcess.EntityProcess.Id != 0)
                {
                    //fast store with id only so do not set process state
                    orgProc.ProcessState = docProcess.EntityProcess.ProcessState;
                }
                         
                // On a step error, if any non-monitor step of this process saved an object path,
                // the process is marked RestartArchive. It can then be restarted from that saved
                // state.
                if (stepState == ActivityStates.Error)
                {
                    if (context.ProcessSteps
                        .Where(p => p.Process.Id == docProcess.ProcessId && p.ActivityType != ActivityTypes.MonitorAction)
                        .Where(p => !string.IsNullOrEmpty(p.ObjectPath))
                        .Any())
                    {
                        orgProc.ProcessState = ProcessStates.RestartArchive;
                    }
                }

                // Review failure, invalid process and reroute suspend the activity and set the
                // matching process state. Any other state is stored as given, or as Suspended when
                // isExternalState is true.
                switch (procState)
                {
                    case ActivityStates.ReviewFailed:
                        orgProc.ActivityState = ActivityStates.Suspended;
                        orgProc.ProcessState = ProcessStates.ReviewFailed;
                        break;
                    case ActivityStates.ProcessInvalid:
                        orgProc.ActivityState = ActivityStates.Suspended;
                        orgProc.ProcessState = ProcessStates.ProcessInvalid;
                        break;
                    case ActivityStates.Rerouted:
                        orgProc.ActivityState = ActivityStates.Suspended;
                        orgProc.ProcessState = ProcessStates.Rerouted;
                        break;
                    default:
                        orgProc.ActivityState = isExternalState ? ActivityStates.Suspended : procState;
                        break;
                }
                orgProc.Priority = docProcess.Priority;
                orgProc.NextActivityId = docProcess.NextActivityId;
                orgProc.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p => p.Id == docProcess.NextActivityId)?.Name??"";
                orgProc.IsExternalActivityFinished = docProcess.IsExternalActivityPassed;
                // Licence and page counts can only grow. A stored 5 with a current 3 stays 5; a
                // current 7 gives 7.
                orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
                orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
                orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
                orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
                orgProc.LastUpdateTime = DateTime.Now;
                
                ProcessStep? lastProcessStepInfo = null;
                // The last step normally excludes monitor entries. With allowLastStepMonitor a
                // monitor entry can be the step that is closed.
                if (allowLastStepMonitor)
                {
                    lastProcessStepInfo = context.ProcessSteps.Where(p => p.Process.Id == orgProc.Id)
                            .OrderByDescending(p => p.Id).FirstOrDefault();
                }
                else
                {
                    lastProcessStepInfo = context.ProcessSteps
                            .Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.MonitorAction)
                            .OrderByDescending(p => p.Id).FirstOrDefault();
                }
                // With no step at all, only the process row is updated.
                if (lastProcessStepInfo != null)
                {
                    // Without attachments the end counts repeat the start counts. Otherwise they
                    // are recounted from the unfinished and failed export documents.
                    lastProcessStepInfo.DocCountEnd = docProcess.Attachments == null ? lastProcessStepInfo.DocCountStart : docProcess.AllExportDocumentsAll.Where(p => !p.IsProcessCompleted).Count();
                    lastProcessStepInfo.DocCountErrEnd = docProcess.Attachments == null ? lastProcessStepInfo.DocCountErrStart : docProcess.AllExportDocumentsError.Count();
                    lastProcessStepInfo.EndProcessTime = DateTime.Now;
                    lastProcessStepInfo.State = stepState;
                    lastProcessStepInfo.Note = note;
                }
                context.SaveChanges();
                docProcess.EntityProcess = orgProc;
            }
            catch(Exception ex) 
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                if (dbContext == null)
                {
                    context.Dispose();
                }
            }            

        }

        /// <summary>
        /// Parks the process for a new start. The process ends up ImportPending with the
        /// StartProcess activity id as next, the id that RollBackToLastState also checks for. The
        /// latest non-monitor step is closed as SessionFinished. First throws when the process has
        /// no such step, and the error is wrapped.
        /// </summary>
        public void LogImportPending(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, ActivityStates state, ProcessStates procState, string note = null)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                orgProc.ProcessState = procState;
                orgProc.ActivityState = state;
                orgProc.Priority = docProcess.Priority;
                orgProc.ProcessState = ProcessStates.ImportPending;
                orgProc.NextActivityId = new Guid("33333333-3333-3333-3333-333333333333");
                orgProc.NextActivityName = "StartProcess";
                orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
                orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
                orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
                orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
                orgProc.LastUpdateTime = DateTime.Now;
                orgProc.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;
                orgProc.ProcessTag1 = docProcess.ProcessTag1;
                orgProc.ProcessTag2 = docProcess.ProcessTag2;
                orgProc.ProcessTag3 = docProcess.ProcessTag3;
                orgProc.ProcessTag4 = docProcess.ProcessTag4;
                orgProc.ProcessTag5 = docProcess.ProcessTag5;
                orgProc.ProcessTagDescription = docProcess.ProcessTagDescription;

                ProcessStep? lastProcessStepInfo = context.ProcessSteps.Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.MonitorAction)
                        .OrderByDescending(p => p.Id).First();
                lastProcessStepInfo.DocCountEnd = docProcess.Attachments == null ? lastProcessStepInfo.DocCountStart : docProcess.AllExportDocumentsAll.Where(p => !p.IsProcessCompleted).Count();
                lastProcessStepInfo.DocCountErrEnd = docProcess.Attachments == null ? lastProcessStepInfo.DocCountErrStart : docProcess.AllExportDocumentsError.Count();
                lastProcessStepInfo.EndProcessTime = DateTime.Now;
                lastProcessStepInfo.State = ActivityStates.SessionFinished;
                lastProcessStepInfo.Note = note;

                context.SaveChanges();
            }
            catch(Exception ex) 
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }     
        
        /// <summary>
        /// Parks the process until rule matching runs again. It sets RuleMatchPending with
        /// RuleMatching as next activity and updates counts and the object path. Unlike
        /// LogImportPending, no step is closed.
        /// </summary>
        public void LogRuleMatchPending(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, ActivityStates state, ProcessStates procState, string note = null)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                orgProc.ProcessState = procState;
                orgProc.ActivityState = state;
                orgProc.Priority = docProcess.Priority;
                orgProc.ProcessState = ProcessStates.RuleMatchPending;
                orgProc.NextActivityId = new Guid("11111111-1111-1111-1111-111111111111");
                orgProc.NextActivityName = "RuleMatching";
                orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
                orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
                orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
                orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
                orgProc.LastUpdateTime = DateTime.Now;
                orgProc.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Mirrors the loaded configuration into the database. It creates or updates the project
        /// row, rebuilds its component blobs, and upserts accounts, execution containers, workflows
        /// and profiles. Each group of rows is first deactivated, and only entries still in the
        /// configuration are reactivated. A guid already used by another project aborts the sync.
        /// On success the configuration file is copied to "_active".
        /// </summary>
        public void SynchronizeDatabase(CEBaseSettings settings, bool addService = true)
        {
            try
            {

                using SqlDbContext context = GetDbContext(settings.DataBaseSettings);

                // The project is identified by the loaded configuration id, not by its path. A
                // moved project folder therefore updates the same row.
                Projects? project = context.Projects
                    .Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId)).FirstOrDefault();

                if (project == null)
                {
                    try
                    {
                        // A new project takes its name from the folder name.
                        project = new()
                        {
                            ProjectGuid = Global.LoadedConfigId,
                            Path = Global.LoadedProjectFolder,
                            Name = Path.GetFileName(Global.LoadedProjectFolder),
                            IsActive = true,
                            WorkingFolder = settings.FolderSettings.TempFolder,
                            LogFolder = settings.LoggingSettings.LogFolder                            
                        };

                        context.Projects.Add(project);
                        context.SaveChanges();
                    }
                    catch(Exception ex) 
                    {
                        // A failed project insert ends the whole sync with the error to the caller.
                        throw; }
                }
                else
                {
                    project.Path = Global.LoadedProjectFolder;
                    // An existing project takes its name from the .ocf file whose base name equals
                    // the folder name, ignoring case. For example, folder "D:\Proj\Alpha" holding
                    // "alpha.ocf" gives "alpha". First throws when no such file exists, which
                    // aborts the sync.
                    project.Name = Path.GetFileNameWithoutExtension(Directory.GetFiles(Global.LoadedProjectFolder, "*.ocf").First(p => Path.GetFileNameWithoutExtension(p)
                        .Equals(Path.GetFileName(Global.LoadedProjectFolder), StringComparison.OrdinalIgnoreCase)));
                    project.IsActive = true;
                    project.WorkingFolder = settings.FolderSettings.TempFolder;
                    project.LogFolder = settings.LoggingSettings.LogFolder;
                    
                    context.SaveChanges();
                }

                // The project id is published through Global for the rest of the program.
                Global.ActiveProjectId = project.Id;

                //Clear already stored projecldata
                var storedComponents = context.ComponentBlobs.Where(p => p.Project.Id == project.Id);
                context.RemoveRange(storedComponents);
                // Links each import settings profile to its new blob, so the accounts below can
                // reference the blob of the profile they use.
                Dictionary<SettingsProfile, ComponentBlob> compBlobs = new();

                //Components that are not child components to accounts
                foreach (SettingsProfile stufSettings in ProfilesCollection.StufImportSettingsProfiles
                    .Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
                {
                    // The whole settings profile is serialized to JSON and stored as the blob's
                    // data.
                    ComponentBlob comp = new()
                    {
                        ComponentGuid = stufSettings.Id,
                        Project = project,
                        Name = stufSettings.Name,
                        ComponentType = ComponentBlobTypes.StufImportSettings,
                        Data = ComponentBlob.ObjectToJsonString(stufSettings)
                    };
                    context.ComponentBlobs.Add(comp);
                    compBlobs.Add(stufSettings, comp);
                }

                //validate account values
                foreach (BaseAccountSettings acc in CEBaseSettings.AccountList)
                {
                    var otherProjectAccount = context.Accounts
                            .Include(p => p.Project)
                            .FirstOrDefault(p => p.AccountGuid == acc.Id && p.Project.Id != project.Id);
                    if(otherProjectAccount != null)
                    {
                        throw new Exception($"Account {acc.Name} with Guid {acc.Id} already exist in another project with id {otherProjectAccount.Project.Id}");
                    }
                }

                //deactivate all accounts
                foreach (var acc in context.Accounts.Where(p => p.Project.Id == project.Id).ToList())
                {
                    acc.IsActive = false;
                }

                foreach (BaseAccountSettings acc in CEBaseSettings.AccountList)
                {   
                    List<MailAccountUser> usersToProcess = new();
                    // Exchange accounts get one row per enabled mailbox user. Other account types
                    // get a single row built from an empty MailAccountUser.
                    if(acc.AccountType == AccountTypes.Exchange)
                    {
                        //one account object per user
                        usersToProcess.AddRange(acc.MailAccountUsers.Where(p => p.Enabled));
                    }
                    else
                    {
                        usersToProcess.Add(new MailAccountUser());
                    }

                    foreach(var accUser in usersToProcess)
                    {
                        Accounts? a = null;
                        // A row matches when both mailboxes are blank or they are equal ignoring
                        // case. If several rows match, the last one wins.
                        foreach (var aa in context.Accounts
                                .Where(p => p.AccountGuid == acc.Id && p.Project.Id == project.Id))
                        {
                            if((string.IsNullOrWhiteSpace(aa.AccountMailbox) && string.IsNullOrWhiteSpace(accUser.MailboxFilled)) 
                            || aa.AccountMailbox.Equals(accUser.MailboxFilled, StringComparison.InvariantCultureIgnoreCase))
                            {
                                a = aa;
                            }
                        }

                        if (a == null)
                        {
                            try
                            {                        
                                // The component blob is linked only for a non-default import
                                // settings profile. compBlobs.First throws when that profile was
                                // not among this project's profiles serialized above.
                                a = new()
                                {
                                    AccountGuid = acc.Id,
                                    Name = acc.Name,
                                    Project = project,
                                    AccountHost = acc.HostName,
                                    AccountUserName = accUser.UserName,
                                    AccountMailbox = accUser.MailboxFilled,
                                    AccountDomain = acc.Domain,
                                    IsActive = acc.Enabled && accUser.Enabled,
                                    IsApiVisible = acc.IsApiVisible,
                                    ComponentBlob = acc.StufImportSettings != null 
                                    && !acc.StufImportSettings.IsDefault ? compBlobs.First(p => p.Key.Id == acc.StufImportSettingsId).Value : null
                                };
                                context.Accounts.Add(a);
                                context.SaveChanges();
                            }
                            catch(Exception ex) 
                            {
                                // A failed insert ends the sync with the error to the caller; the
                                // remaining accounts, containers, workflows and profiles are not synced.
                                throw; }
                        }
                        else
                        {
                            a.AccountGuid = acc.Id;
                            a.Name = acc.Name;
                            a.AccountHost = acc.HostName;
                            a.AccountUserName = accUser.UserName;
                            a.AccountMailbox = accUser.MailboxFilled;
                            a.AccountDomain = acc.Domain;
                            a.Project = project;
                            a.IsActive = acc.Enabled && accUser.Enabled;
                            a.IsApiVisible = acc.IsApiVisible;
                            a.ComponentBlob = acc.StufImportSettings != null && !acc.StufImportSettings.IsDefault ?
                                compBlobs.First(p => p.Key.Id == acc.StufImportSettingsId).Value : null;                            

                            // Attach on a row the context already tracks leaves its changed values
                            // to be written by the save that follows.
                            context.Accounts.Attach(a);
                        }
                        // Each account user is saved on its own, so rows inserted earlier stay
                        // committed if a later one fails.
                        context.SaveChanges();
                    }
                    
                }

                //deactivate all executioncontainers
                foreach (var act in context.ExecutionContainers.Where(p => p.Project.Id == project.Id).ToList())
                {
                    act.IsActive = false;
                }

                // Only enabled accounts get containers. For an Exchange account with several rows,
                // the first row found is the one linked.
                foreach (BaseAccountSettings acc in CEBaseSettings.AccountList.Where(p => p.Enabled))
                {
                    // The account's row in this project (accounts in other projects were rejected above).
                    var dbacc = context.Accounts.Include(p => p.Project)
                                .FirstOrDefault(p => p.AccountGuid == acc.Id && p.Project.Id == project.Id);
                    //start values
                    foreach (IActivityContainer act in acc.Rulesflow.Activities)
                    {
                        // Purge, white list and routing activities get their own container type.
                        // Process, finalize and ignore activities keep Procedure. Any unknown type
                        // aborts the sync.
                        RuleContainerTypes containerType = RuleContainerTypes.Procedure;
                        switch (act.ActivityType)
                        {
                            case ActivityTypes.Purge:                            
                                containerType = RuleContainerTypes.Purge;
                                break;                            
                            case ActivityTypes.WhiteList:                            
                                containerType = RuleContainerTypes.WhiteList;
                                break;                            
                            case ActivityTypes.RouteAction:
                                containerType = RuleContainerTypes.Routing;
                                break;
                            case ActivityTypes.ProcessNode:
                            case ActivityTypes.FinalizeEx:
                            case ActivityTypes.IgnoreEx:
                                break;
                            case ActivityTypes.StartNode:
                            case ActivityTypes.ConditionNode:
                            case ActivityTypes.MonitorAction:
                                // Start, rule and monitor nodes get no execution container.
                                continue;
                            default:
                                throw new Exception("Unhandled ActivityType: " + act.ActivityType);
                        }
                        // A container guid used by another project aborts the sync, as for
                        // accounts.
                        var otherProjectContainer = context.ExecutionContainers.Include(p => p.Project)
                                .FirstOrDefault(p => p.ContainerGuid == act.Id && p.Project.Id != project.Id);
                        if (otherProjectContainer != null)
                        {
                            throw new Exception($"Execution container {act.Name} with Guid {act.Id} already exist in another project with id {otherProjectContainer.Project.Id}");
                        }
                        // Existing containers are found by guid within this project and
                        // reactivated with their current name, settings and type.
                        var ea = context.ExecutionContainers
                            .FirstOrDefault(p => p.ContainerGuid.Equals(act.Id) && p.Project.Id == project.Id);
                        if (ea == null)
                        {
                            try
                            {
                                ea = new()
                                {
                                    ContainerGuid = act.Id,
                                    Account = dbacc,
                                    Project = project,
                                    Name = act.Name,
                                    SettingsName = act.SettingsName,
                                    IsActive = true,
                                    ContainerType = containerType
                                };
                                context.ExecutionContainers.Add(ea);
                                context.SaveChanges();
                            }catch(Exception ex) 
                            {
                                throw; }
                    }
                        else
                        {
                            ea.Name = act.Name;
                            ea.SettingsName = act.SettingsName;
                            ea.ContainerGuid = act.Id;
                            ea.Project = project;
                            ea.Account = dbacc;
                            ea.IsActive = true;
                            ea.ContainerType = containerType;

                            context.ExecutionContainers.Update(ea);
                        }
                    }
                }

                //Store CKWs
                foreach (SettingsProfile profile in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
                {
                    var a = context.Workflows.Include(p => p.Project)
                                .FirstOrDefault(p => p.ObjectGuid == profile.Id && p.Project.Id != project.Id);
                    if (a != null)
                    {
                        throw new Exception($"Workflow {profile.Name} with Guid {profile.Id} already exist in another project with id {a.Project.Id}");
                    }
                }
                foreach(Workflows work in context.Workflows.Where(p => p.Project.Id == project.Id).ToList())
                {
                    work.IsActive = false;
                }
                // The foreach casts each profile to Workflow, so an element of another type throws
                // InvalidCastException and aborts the sync.
                foreach (Workflow wf in ProfilesCollection.WorkflowProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
                {
                    var a = context.Workflows
                                .FirstOrDefault(p => p.ObjectGuid.Equals(wf.Id) && p.Project.Id == project.Id);

                    //assisgn referring accounts

                    var accs = CEBaseSettings.AccountList.Where(p => p.Rulesflow.Activities
                        .Any(a => a.ActivitySettingsId == wf.Id));

                    if (a == null)
                    {
                        try
                        {
                            a = new()
                            {
                                ObjectGuid = wf.Id,
                                Project = project,
                                Name = wf.Name,
                                IsActive = true,
                                IsApiVisible = wf.IsApiVisible,
                                AccountGuids = string.Join(";", accs.Select(p=>p.Id))
                            };
                            context.Workflows.Add(a);
                            context.SaveChanges();
                        }
                        catch(Exception ex) 
                        {
                            throw; }
                    }
                    else
                    {
                        a.Name = wf.Name;
                        a.ObjectGuid = wf.Id;
                        a.Project = project;
                        a.IsActive = true;
                        a.IsApiVisible = wf.IsApiVisible;
                        a.AccountGuids = string.Join(";", accs.Select(p => p.Id));
                        context.Workflows.Update(a);
                    }
                }
                
                context.SaveChanges();

                // Only validation profiles that return to an external step are included, together
                // with all zone selection and document review profiles of this project. Union
                // removes duplicates. The query runs again when each of the two loops below
                // enumerates it.
                IEnumerable<SettingsProfile> profilesToProcess = ProfilesCollection.ValidationSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId
                                            && ((CEActValidation.Settings.ValidationSettings)p).InvalidValidationAction == CEActValidation.Settings.InvalidValidationActions.ReturnExternal)
                    .Union(ProfilesCollection.ZoneSelectionSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId))
                    .Union(ProfilesCollection.DocReviewSettingsProfiles.Where(p => !p.IsDefault && p.ProjectId == Global.LoadedConfigId));

                foreach (var profileSetting in profilesToProcess)
                {
                    var a = context.Profiles.Include(p => p.Project)
                                .FirstOrDefault(p => p.ProfileGuid == profileSetting.Id && p.Project.Id != project.Id);
                    if (a != null)
                    {
                        throw new Exception($"Profile {profileSetting.Name} with Guid {profileSetting.Id} already exist in another project with id {a.Project.Id}");
                    }
                }
                foreach (var p in context.Profiles.Where(p => p.Project.Id == project.Id).ToList())
                {
                    p.IsActive = false;
                }
                foreach (var profileSetting in profilesToProcess)
                {
                    var a = context.Profiles
                                .FirstOrDefault(p => p.ProfileGuid.Equals(profileSetting.Id) && p.Project.Id == project.Id);
                    if (a == null)
                    {                       
                        try
                        {
                            a = new()
                            {
                                ProfileGuid = profileSetting.Id,
                                Project = project,
                                Name = profileSetting.Name,
                                IsActive = true
                            };
                            context.Profiles.Add(a);
                            context.SaveChanges();
                        }
                        catch (Exception ex)
                        {
                            throw; }
                        
                    }
                    else
                    {
                        a.Name = profileSetting.Name;
                        a.ProfileGuid = profileSetting.Id;
                        a.Project = project;
                        a.IsActive = true;
                        context.Profiles.Update(a);
                    }
                }
                
                context.SaveChanges();

                // Copies "<folder>\<folder name>.ocf" to the same name with "_active" appended,
                // overwriting any earlier copy. For example, "D:\Proj\Alpha\Alpha.ocf" becomes
                // "D:\Proj\Alpha\Alpha.ocf_active". A missing file throws and is wrapped.
                string destFile = Path.Combine(Global.LoadedProjectFolder,
                         string.Concat(Path.GetFileName(Global.LoadedProjectFolder), ".ocf")); 
                File.Copy(destFile, destFile + "_active", true);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }

        }

        /// <summary>
        /// Replaces all ExtInfo rows of a process with the given list. The deletion is saved before
        /// the inserts, so if the inserts fail the process is left with no rows.
        /// </summary>
        public void StoreExtInfoList(CEBaseSettings settings, int processId, List<ExtInfo> extInfoList)
        {
            try
            {
                using SqlDbContext context = GetDbContext(settings.DataBaseSettings);
                IQueryable<ExtInfo> extsToRemove = context.ExtInfos.Where(p => p.ProcessId == processId);
                if (extsToRemove.Any())
                {
                    context.ExtInfos.RemoveRange(extsToRemove);
                    context.SaveChanges();
                }
                foreach (ExtInfo ext in extInfoList)
                {
                    context.ExtInfos.Add(ext);
                }
                context.SaveChanges();

            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Builds a licence report per account for one month and replaces the whole LicenseInfos
        /// table with infos. A periodYear of 0 or less skips the report and returns an empty list,
        /// but the table is still replaced.
        /// </summary>
        public List<LicenseReportAccount> UpdateLicenseInfo(DataBaseSettings dbSettings, List<LicenseInfo> infos, int periodYear, int periodMonth)
        {
            try
            {
                List<LicenseReportAccount> result = new();
                using SqlDbContext context = GetDbContext(dbSettings);

                if(periodYear > 0)
                {
                    foreach (Accounts acc in context.Accounts.Include(p=>p.Project))
                    {
                        // Each account with a project yields exactly one row, either the sums or
                        // zeros.
                        if (acc.Project != null)
                        {
                            // Grouping on a constant folds all matching processes, live and finished
                            // (moved to StatsProcesses), into one row of sums. With no processes,
                            // the result is null and a zero row is added.
                            var resList = context.Processes
                            .Where(a => a.AccountId == acc.Id && a.StartProcessTime.Value.Year == periodYear && a.StartProcessTime.Value.Month == periodMonth)
                            .Select(p => new { p.LicenseCount, p.AdvLicenseCount, p.PageLicenseCount, p.PageCount })
                            .Concat(context.StatsProcesses
                            .Where(a => a.AccountId == acc.Id && a.StartProcessTime.Value.Year == periodYear && a.StartProcessTime.Value.Month == periodMonth)
                            .Select(p => new { p.LicenseCount, p.AdvLicenseCount, p.PageLicenseCount, p.PageCount }))
                            .GroupBy(p => 0).Select(
                            g => new LicenseReportAccount
                            {
                                CountLicDoc = g.Sum(x => x.LicenseCount),
                                CountLicAdv = g.Sum(x => x.AdvLicenseCount),
                                CountLicAnoPage = g.Sum(x => x.PageLicenseCount),
                                CountPage = g.Sum(x => x.PageCount),
                                AccountId = acc.Id,
                                AccountName = acc.Name,
                                ProjectId = acc.Project.Id,
                                ProjectName = acc.Project.Name
                            }
                            );
                            // For example, two live processes with licence counts 2 and 3 and one
                            // archived process with 4 give CountLicDoc 9.
                            LicenseReportAccount? entity = resList.FirstOrDefault();
                            if(entity != null)
                            {
                                result.Add(entity);
                            }else
                            {
                                result.Add(new LicenseReportAccount()
                                {
                                    CountLicDoc = 0,
                                    CountLicAdv = 0,
                                    CountLicAnoPage = 0,
                                    CountPage = 0,
                                    AccountId = acc.Id,
                                    AccountName = acc.Name,
                                    ProjectId = acc.Project.Id,
                                    ProjectName = acc.Project.Name
                                });
                            }
                        }
                        else
                        {
                            // Accounts without a project get a zero row that has no project id or
                            // name.
                            result.Add(new LicenseReportAccount()
                            {
                                CountLicDoc = 0,
                                CountLicClassPage = 0,
                                CountLicAnoPage = 0,
                                CountPage = 0,
                                AccountId = acc.Id,
                                AccountName = acc.Name
                            });
                        }
                    }
                }

                // The old rows are removed and the new rows added in the same save.
                context.LicenseInfos.RemoveRange(context.LicenseInfos);
                foreach (LicenseInfo info in infos)
                {
                    context.LicenseInfos.Add(info);
                }
                context.SaveChanges();
                return result;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Returns only the top-level rows of a process, those with no OrgDocumentId. They are
        /// ordered by received date when asked; otherwise they come in database order. A passed-in
        /// context is left open.
        /// </summary>
        public List<ExtInfo> GetExtInfoList(SqlDbContext? dbContext, DataBaseSettings dbSettings, int processId, bool orderByDateReceived)
        {
            SqlDbContext context = null;
            try
            {
                if (dbContext != null)
                {
                    context = dbContext;
                }
                else
                {
                    context = GetDbContext(dbSettings);
                }
                if (orderByDateReceived)
                {
                    return context.ExtInfos.Where(p => p.ProcessId == processId && p.OrgDocumentId == null).OrderBy(p => p.DateReceived).ToList();
                }
                else
                {
                    return context.ExtInfos.Where(p => p.ProcessId == processId && p.OrgDocumentId == null).ToList();
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                if(dbContext == null)
                {
                    context.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets PageCount1 for each top-level row from the page count of the first medium of the
        /// document with the same DocumentId. Rows without a matching document keep their value. A
        /// document without media throws and is wrapped.
        /// </summary>
        public void UpdateExtInfoPageCountInit(DataBaseSettings dbSettings, List<WorkflowDocument> docs, int processId)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                foreach (var ext in context.ExtInfos.Where(p => p.OrgDocumentId == null && p.ProcessId == processId))
                {
                    var doc = docs.FirstOrDefault(p => p.DocumentId == ext.DocumentId);
                    if (doc != null)
                    {
                        ext.PageCount1 = doc.Media[0].PageCount;
                    }
                }
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Merges user edits into the top-level rows of a process. A row whose document is missing
        /// from infos is marked deleted and has its user fields cleared. For example, stored A, B
        /// and C with infos A and C marks B deleted. A passed-in context is left open.
        /// </summary>
        public void UpdateExtInfoGeneral(SqlDbContext? dbContext, DataBaseSettings dbSettings, List<ExtInfo> infos, int processId)
        {
            SqlDbContext context = null;
            try
            {
                if (dbContext != null)
                {
                    context = dbContext;
                }
                else
                {
                    context = GetDbContext(dbSettings);
                }

                foreach (var ext in context.ExtInfos.Where(p => p.OrgDocumentId == null && p.ProcessId == processId))
                {
                    ExtInfo? match = infos.FirstOrDefault(p => p.DocumentId == ext.DocumentId);
                    if (match == null)
                    {
                        ext.Deleted = true;
                        ext.Clean = false;
                        ext.Ignored = false;
                        ext.SpecificDesc = false;
                        ext.UserFileName = null;
                        ext.Note = null;
                        ext.PageCount2 = null;
                        ext.RemovalGrounds = null;
                        ext.ValUsers = null;
                    }
                    else
                    {
                        ext.Clean = match.Clean;
                        ext.Deleted = match.Deleted;
                        ext.Ignored = match.Ignored;
                        ext.SpecificDesc = match.SpecificDesc;
                        ext.UserFileName = match.UserFileName;
                        ext.Note = match.Note;
                        ext.PageCount2 = match.PageCount2;
                        ext.RemovalGrounds = match.RemovalGrounds;
                        ext.ValUsers = match.ValUsers;
                    }
                }
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                if (dbContext == null)
                {
                    context.Dispose();
                }
            }
        }

        /// <summary>
        /// Registers or updates this service's row for the loaded project. The service index comes
        /// from the first command-line argument, for example "2" for a process started with
        /// argument 2. A missing or non-numeric argument throws and is wrapped in
        /// UpdateDbException.
        /// </summary>
        public void SynchronizeService(CEBaseSettings settings, ServiceTypes serviceType)
        {
            //Synchronize Service
            var serviceIndex = 0;
            try
            {

                using SqlDbContext context = GetDbContext(settings.DataBaseSettings);

                Projects project = context.Projects
                    .Where(p => p.ProjectGuid.Equals(Global.LoadedConfigId)).First();

                serviceIndex = int.Parse(Environment.GetCommandLineArgs()[1]);

                // Rows are keyed by licensed server, service index and service type. The same key
                // is used by GetActiveServiceId.
                Services? service = context.Services.OrderBy(p => p.ServerGuid).Where(p => p.ServerGuid == LicenseSettings.ServerId 
                    && p.ServiceIndex == serviceIndex && p.ServiceType == serviceType).FirstOrDefault();
                if(service == null)
                {                    
                    try
                    {
                        // A new row takes its host name and addresses from the licensed server.
                        // Only the first network interface is used.
                        service = new Services(serviceType)
                        {
                            ServerGuid = LicenseSettings.Server!.ServerId,
                            HostName = LicenseSettings.Server!.Name,
                            IpV4Address = LicenseSettings.Server.NetworkInterfaces[0].IpV4Address,
                            IpV6Address = LicenseSettings.Server.NetworkInterfaces[0].IpV6Address,
                            MacAddress = LicenseSettings.Server.NetworkInterfaces[0].MacAddress,
                            ServiceIndex = serviceIndex,

                            //Service configurable parameters
                            ActivatedProject = project,
                            LogFolder = settings.LoggingSettings.LogFolder
                        };
                        context.Services.Add(service);
                        context.SaveChanges();
                    }
                    catch(Exception ex) 
                    {
                        // A failed insert ends the registration with the error to the caller.
                        throw; }
                }
                else
                {
                    // An existing row keeps its addresses. Only the log folder and the activated
                    // project are updated.
                    service.LogFolder = settings.LoggingSettings.LogFolder;
                    service.ActivatedProject = project;
                    context.Update(service);
                }
                
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Registers a service described by the caller for the given server. A new row gets no
        /// activated project. An existing row has only its network addresses refreshed from the
        /// first interface.
        /// </summary>
        public void SynchronizeService(DataBaseSettings dbSettings, Services newService, LicensedServer server)
        {
            //Synchronize Service
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Services? service = context
                    .Services.OrderBy(p => p.ServerGuid)
                    .Where(p => p.ServerGuid == LicenseSettings.ServerId && p.ServiceIndex == newService.ServiceIndex
                    && p.ServiceType == newService.ServiceType)
                    .FirstOrDefault();
                if (service == null)
                {
                    
                    try
                    {
                        service = new Services(newService.ServiceType)
                        {
                            ServerGuid = server.ServerId,
                            HostName = server.Name,
                            IpV4Address = server.NetworkInterfaces[0].IpV4Address,
                            IpV6Address = server.NetworkInterfaces[0].IpV6Address,
                            MacAddress = server.NetworkInterfaces[0].MacAddress,
                            ServiceIndex = newService.ServiceIndex
                        };
                        context.Services.Add(service);
                        context.SaveChanges();
                    }
                    catch(Exception ex) 
                    {
                        throw; }
                    
                }
                else
                {
                    service.IpV4Address = server.NetworkInterfaces[0].IpV4Address;
                    service.IpV6Address = server.NetworkInterfaces[0].IpV6Address;
                    service.MacAddress = server.NetworkInterfaces[0].MacAddress;
                    context.Update(service);
                }
                
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Moves a process back to its most recent saved state. It returns false when there is
        /// nothing to roll back to. A missing process throws, and the catch wraps it again as
        /// UpdateDbException.
        /// </summary>
        public bool RollBackToLastState(BaseDocumentProcess docProcess, DataBaseSettings dbSettings)
        {

            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);

                Process? proc = context.Processes.Where(p => p.Id == docProcess.ProcessId)
                    .FirstOrDefault();
                if(proc == null)
                {
                    throw new UpdateDbException($"Process {docProcess.ProcessId} cannot be found");
                }
                // Picks the most recent step (highest Id) among non-monitor steps that have an
                // object path. Upload steps are never chosen.
                var processStep = context.ProcessSteps.OrderByDescending(p => p.Id)
                    .FirstOrDefault(p => p.Process.Id == docProcess.ProcessId && p.ActivityType != ActivityTypes.MonitorAction
                    && !string.IsNullOrWhiteSpace(p.ObjectPath) && p.ActivityId != new Guid("22222222-2222-2222-2222-222222222222"));

                // Nothing is changed when the process has no saved state.
                if(processStep == null)
                {
                    return false;
                }

                DateTime updateTime = DateTime.Now;
                // If the saved step carries the StartProcess id, the process is parked as
                // ImportPending. Otherwise it is set InProcess with that activity as next.
                if (processStep.ActivityId == new Guid("33333333-3333-3333-3333-333333333333"))
                {
                    proc.NextActivityId = new Guid("33333333-3333-3333-3333-333333333333");
                    proc.NextActivityName = "StartProcess";
                    proc.ProcessState = ProcessStates.ImportPending;
                }
                else
                {
                    proc.NextActivityId = processStep.ActivityId;
                    proc.NextActivityName = processStep.ActivityName;
                    proc.ProcessState = ProcessStates.InProcess;
                }
                proc.ExternalProcessObjectPath = processStep.ObjectPath;
                // SessionFinished marks the process as idle so it can be picked up again at the
                // chosen activity.
                proc.ActivityState = ActivityStates.SessionFinished;

                context.SaveChanges();

                return true;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Deletes the live process row. A missing id is not an error, and the save then has
        /// nothing to write.
        /// </summary>
        public void RemoveProcess(int processId, DataBaseSettings dbSettings)
        {
            try
            {

                using SqlDbContext context = GetDbContext(dbSettings);

                Process? p = context.Processes.FirstOrDefault(p => p.Id == processId);
                if (p != null)
                {
                    context.Processes.Remove(p);
                }
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }
        /// <summary>
        /// Moves a finished process into the statistics tables. A StatsProcess with the same Id is
        /// built from the live row and docProcess, with its batches, steps and rule results. That
        /// row is saved first, and then the live process is removed in a second save. A passed-in
        /// context is left open. When a result path is given, the callback is notified as
        /// Processed.
        /// </summary>
        public void LogProcessStats(SqlDbContext dbContext, BaseDocumentProcess docProcess, int processId, DataBaseSettings dbSettings, string processNote, ProcessStates state, 
            bool isReprocess = false, string? processResultPath=null)
        {
            SqlDbContext? context = null;
            try
            {
                if (dbContext != null)
                {
                    context = dbContext;
                }
                else
                {
                    context = GetDbContext(dbSettings);
                }
                Process org = context.Processes.Where(p => p.Id == processId).First();

                StatsProcess p = new()
                {
                    Id = org.Id,
                    AccountId = org.AccountId,
                    WorkflowId = org.WorkflowId,
                    ExecutionContainerId = org.ExecutionContainerId,
                    ServiceId = org.ServerId,
                    ProjectId = org.ProjectId,
                    BodyImported = org.BodyImported,
                    InitProcessAction = docProcess.InitProcessAction,
                    ProcessNote = docProcess.InitProcessNote != null && docProcess.InitProcessNote.Length > 1000 ? docProcess.InitProcessNote?[..999] : docProcess.InitProcessNote,
                    ImportedObjectId = org.ImportedObjectId,
                    AccountGroup = org.AccountGroup,
                    MatchedRules = org.MatchedRules,
                    StartDownloadTime = org.StartDownloadTime,
                    StartProcessTime = org.StartProcessTime,
                    EndDownloadTime = org.EndDownloadTime.Equals(default(DateTime))?DateTime.Now: org.EndDownloadTime,
                    EndProcessTime = org.EndProcessTime.Equals(default(DateTime)) ? DateTime.Now : org.EndProcessTime,
                    SrcMailFolder = org.SrcMailFolder,
                    ProcMailFolder = org.ProcMailFolder,
                    LicenseCount = docProcess.DocLicenseCount,
                    AdvLicenseCount = docProcess.AdvLicenseCount,
                    PageLicenseCount = docProcess.AnoPageLicenseCount,
                    PageCount = docProcess.PageCount,
                    ObjectDeleted = docProcess.ObjectDeleted || state == ProcessStates.ProcessTerminated,
                    ProcessState = state,
                    MailForwarded = docProcess.NotificationMailForwarded,
                    MailSentToAdmin = docProcess.NotificationMailSentToAdmin,
                    RepliedToSender = docProcess.NotificationRepliedToSender,
                    ErrorMailForwarded = docProcess.NotificationErrorMailForwarded,
                    ErrorMailSentToAdmin = docProcess.NotificationErrorMailSentToAdmin,
                    RepliedErrorToSender = docProcess.NotificationRepliedErrorToSender,
                    ProcessResultPath = processResultPath,
                    ProcessResultCanDownload = !string.IsNullOrWhiteSpace(processResultPath),
                    DocCount = docProcess.AllExportDocuments.Count,
                    DocCountError = docProcess.AllExportDocumentsError.Count,
                    ProcessTag1 = org.ProcessTag1,
                    ProcessTag2 = org.ProcessTag2,
                    ProcessTag3 = org.ProcessTag3,
                    ProcessTag4 = org.ProcessTag4,
                    ProcessTag5 = org.ProcessTag5,
                    ProcessTagDescription = org.ProcessTagDescription,
                    LastActiveUser = org.LastActiveUser
                };

                // Each batch is stamped with the archived message file names, which
                // PurgeArchivedFiles later reads from the first batch.
                foreach(var batch in docProcess.BatchStructures)
                {
                    batch.ArchivedMessageFileName = docProcess.ArchivedImportObjectFileName;
                    batch.ArchivedMessageReplyFileName = docProcess.ArchivedMessageReplyFileName;
                    p.StatsExportBatches.Add(batch);
                }

                // The steps are numbered from 1 in the order the database returns them, because
                // the query has no OrderBy.
                var processSteps = context.ProcessSteps.Where(p => p.Process.Id == org.Id);
                int index = 1;
                foreach(ProcessStep processStep in processSteps)
                {
                    StatsProcessStep step = new StatsProcessStep()
                    {
                        ActivityIndex = index,
                        ActivityName = processStep.ActivityName,
                        DocCountStart = processStep.DocCountStart,
                        DocCountEnd = processStep.DocCountEnd,
                        DocCountErrStart = processStep.DocCountErrStart,
                        DocCountErrEnd = processStep.DocCountErrEnd,
                        EndProcessTime = processStep.EndProcessTime,
                        Note = processStep.Note,
                        StartProcessTime = processStep.StartProcessTime,
                        State = processStep.State,
                        ActivityType = processStep.ActivityType,
                        StatsProcess = p,
                        User = processStep.User
                    };
                    p.StatsProcessSteps.Add(step);
                    index++;
                }

                if(docProcess.Info?.MatchedRules != null)
                {
                    foreach (var rs in docProcess.Info.MatchedRules)
                    {
                        StatsRuleStep ruleStep = new()
                        {
                            RuleName = rs.RuleName,
                            EndProcessTime = rs.EndProcessTime,
                            IsMatched = rs.IsMatched,
                            StartProcessTime = rs.StartProcessTime
                        };

                        p.StatsRuleSteps.Add(ruleStep);
                    }
                }                               

                // The stats row is committed before the live process is removed. If the removal
                // fails, both rows exist and the error is rethrown wrapped.
                context.StatsProcesses.Add(p);
                context.SaveChanges();

                context.Processes.Remove(org);
                context.SaveChanges();

                if (!string.IsNullOrWhiteSpace(processResultPath))
                {
                    new CallBackHandler().SendProcessNotification(org.CallbackUri, docProcess.ProcessId, CallbackStates.Processed, progress);
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                if (dbContext == null)
                {
                    context.Dispose();
                }
            }

        }

        /// <summary>
        /// Returns imported objects that have at least one process marked ReprocessPending, with
        /// all their processes and accounts loaded. The connection string enables several active
        /// result sets.
        /// </summary>
        public List<ImportedObject> GetAllPendingReprocesses(DataBaseSettings dbSettings)
        {
            try
            {
                List<ExternalProcessInfo> info = new();

                using SqlDbContext context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True");

                return context.ImportedObjects
                    .Where(p => p.Processes.Any(x => x.ReprocessPending)).OrderBy(p => p.Name)
                            .Include(p => p.Processes)
                            .ThenInclude(p => p.Account)
                            .ToList();

            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException.Message;
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Applies a state change requested from monitoring, using LastUpdateTime as an optimistic
        /// lock. A mismatch throws StateOutOfSynchException, which callers receive unwrapped. A
        /// suspended process without allowProcessing throws StateLockedException, which reaches
        /// callers wrapped in UpdateDbException. A concurrency conflict on save returns false.
        /// </summary>
        public bool UpdateStateChanged(SqlDbContext? dbContext, DataBaseSettings dbSettings, int processId, ActivityStates newState, 
          int processStepId, int newPriority, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string? note = null, string? user = null)
        {
            SqlDbContext? context = null;
            try
            {
                if (dbContext != null)
                {
                    context = dbContext;
                }
                else
                {
                    context = GetDbContext(dbSettings);
                }

                Process p = context.Processes.Where(p => p.Id == processId).First();
                if(p.LastUpdateTime != expectedLastUpdateTime)
                {
                    throw new StateOutOfSynchException();
                }
                if (p.ActivityState == ActivityStates.Suspended && !allowProcessing)
                {
                    throw new StateLockedException();
                }
                
                // With no step chosen, an errored or suspended process restarts from its latest
                // step with a saved object path. First throws when there is none.
                if(p.ProcessState != ProcessStates.ExternalDocNotFound && processStepId == 0)
                {
                    if (p.ActivityState == ActivityStates.Error || p.ActivityState == ActivityStates.Suspended)
                    {
                        processStepId = context.ProcessSteps
                            .Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.MonitorAction)
                            .Where(p => !string.IsNullOrEmpty(p.ObjectPath))
                            .OrderByDescending(p => p.Id).First().Id;                   
                    }
                }
                
                p.LastUpdateTime = newLastUpdateTime;

                // A priority above 0 or a change of state adds a monitor entry, but only when a
                // user is given.
                if (newPriority > 0 || newState != p.ActivityState)
                {
                    if (!string.IsNullOrEmpty(user))
                    {
                        // The monitor entry copies the end counts of the most recent step, and it
                        // is added only when a user is given.
                        ProcessStep processStepInfo = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.MonitorAction)
                                        .OrderByDescending(p => p.Id).First();
                        // The priority is assigned only inside this branch. For example, a state
                        // change with a user and newPriority 0 sets the priority to 0, while the
                        // same change without a user keeps the old priority.
                        p.Priority = newPriority;
                        DateTime dt = DateTime.Now;
                        ProcessStep step = new ProcessStep()
                        {
                            DocCountStart = processStepInfo.DocCountEnd,
                            DocCountEnd = processStepInfo.DocCountEnd,
                            DocCountErrStart = processStepInfo.DocCountErrEnd,
                            DocCountErrEnd = processStepInfo.DocCountErrEnd,
                            ActivityName = "Monitor",
                            ActivityId = new Guid(),
                            ActivityType = ActivityTypes.MonitorAction,
                            Note = note,
                            StartProcessTime = dt,
                            EndProcessTime = dt,
                            State = ActivityStates.SessionFinished,
                            User = user,
                            ObjectPath = null
                        };
                        p.ProcessSteps.Add(step);
                        SetLastActiveUser(p, step);
                    }
                }
                p.ActivityState = newState;

                // Restarting at a step sends the process back to that activity with that step's
                // saved object path and adds a new open step for it.
                if (processStepId > 0)
                {
                    IQueryable<ProcessStep> stepInfos = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.MonitorAction);
                    // First throws when the id does not belong to a non-monitor step of this
                    // process.
                    ProcessStep targetStep = stepInfos.First(p => p.Id == processStepId);

                    p.NextActivityId = targetStep.ActivityId;
                    p.NextActivityName = targetStep.ActivityName;
                    p.ExternalProcessObjectPath = targetStep.ObjectPath;
                    p.ProcessState = ProcessStates.InProcess;

                    //reset all proccessstep objectpaths greater than targetstep.id since these where used by invalid processes
                    foreach (ProcessStep procStep in stepInfos.Where(p => p.Id > targetStep.Id))
                    {
                        procStep.ObjectPath = null;
                    }

                    // The restart step starts from the target step's start counts, so its start
                    // and end counts are equal until LogEndProcessStep updates them.
                    ProcessStep restart = new ProcessStep()
                    {
                        DocCountStart = targetStep.DocCountStart,
                        DocCountEnd = targetStep.DocCountStart,
                        DocCountErrStart = targetStep.DocCountErrStart,
                        DocCountErrEnd = targetStep.DocCountErrStart,
                        ActivityName = targetStep.ActivityName,
                        ActivityId = targetStep.ActivityId,
                        StartProcessTime = DateTime.Now,
                        State = ActivityStates.ActivityCompleting,
                        User = user,
                        ObjectPath = null
                    };
                    p.ProcessSteps.Add(restart);
                    SetLastActiveUser(p, restart);
                }

                // A blank note leaves the existing process note in place.
                if (!string.IsNullOrEmpty(note))
                {
                    p.ProcessNote = note;
                }

                context.SaveChanges();

                return true;
            }
            catch (StateOutOfSynchException)
            {
                throw;
            }
            catch (DbUpdateConcurrencyException)
            {
                return false;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
            finally
            {
                if (dbContext == null)
                {
                    context.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns every non-monitor step of the process that has a saved object path, which are
        /// the states the process can be restarted from.
        /// </summary>
        public List<ProcessStep> GetStoredBatchStates(DataBaseSettings dbSettings, int processId)
        {
            try
            {

                using SqlDbContext context = GetDbContext(dbSettings);

                return context.ProcessSteps.Where(p => p.Process.Id == processId
                        && p.ActivityType != ActivityTypes.MonitorAction && !string.IsNullOrEmpty(p.ObjectPath))
                        .ToList();
            }
            catch (StateOutOfSynchException)
            {
                throw;
            }
            catch (DbUpdateConcurrencyException)
            {
                return null;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Stores the licence and page counts only when the process was started with InitExecute.
        /// Find returns null for an unknown Id, and the InitExecute branch then throws, which is
        /// wrapped.
        /// </summary>
        public void LogInitialExecution(BaseDocumentProcess docProcess, DataBaseSettings dbSettings)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);                

                Process? p = context.Processes.Find(docProcess.EntityProcess.Id);

                if(docProcess.InitProcessAction == InitProcessActions.InitExecute)
                {
                    p.LicenseCount = docProcess.DocLicenseCount;
                    p.AdvLicenseCount = docProcess.AdvLicenseCount;
                    p.PageLicenseCount = docProcess.AnoPageLicenseCount;
                    p.PageCount = docProcess.PageCount;

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Keeps only the names that already have a statistics process in a Routing container. For
        /// example, ["m1", "m2"] where only m2 was routed returns ["m2"]. Only finished processes
        /// count, because only they have StatsProcesses.
        /// </summary>
        public IEnumerable<string> FilterObjectsList(List<string> objectIds, DataBaseSettings dbSettings)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True");

                return context.ImportedObjects.Where(msg => objectIds.Contains(msg.Name) 
                            && msg.StatsProcesses.Any(p => p.ExecutionContainer.ContainerType == RuleContainerTypes.Routing)).Select(msg => msg.Name).ToList();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Sets the flag that the corrupt-import mail was sent. An unknown id changes nothing.
        /// </summary>
        public void SetCorruptImportEmailSent(DataBaseSettings dbSettings, int pId)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                var p = context.Processes.Find(pId);
                if(p != null)
                {
                    p.CorruptedImportMailSent = true;
                }                
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Adds one purge history row in its own context.
        /// </summary>
        public void SetPurgeResult(DataBaseSettings dbSettings, PurgeHistory purgeHistory)
        {
            try
            {
                using SqlDbContext context = GetDbContext(dbSettings);
                context.PurgeHistories.Add(purgeHistory);
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Runs the enabled purges and records the result. The history row is saved and returned
        /// only when records or files were purged or a note was written; otherwise null is
        /// returned. If either purge throws, the exception leaves this method and no history row is
        /// written.
        /// </summary>
        public PurgeHistory? PurgeArchives(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings)
        {
            PurgeHistory history = new PurgeHistory()
            {
                LastPurge = DateTime.Now
            };

            //Maintain order of actions, first purge db, then files. This enables files to be removed afterwards
            if (settings.IsPurgeArchivedFiles || settings.IsPurgeArchivedMessage)
            {
                PurgeArchivedFiles(dbSettings, pId, settings, history);
            }
            if (settings.IsPurgeDatabase)
            {
                PurgeDatabase(dbSettings, pId, settings, history);
            }

            if (history.RecordsPurged > 0 || history.FilesPurged > 0 || !string.IsNullOrEmpty(history.PurgeNote))
            {
                SetPurgeResult(dbSettings, history);
                return history;
            }
            return null;
        }

        /// <summary>
        /// Deletes live processes started at or before now minus PurgeMonths. For example,
        /// PurgeMonths 6 removes processes that started six months ago or earlier. It then deletes
        /// inactive workflows and accounts with no live processes, and imported objects with no
        /// live processes. It returns the number of processes counted before the delete and fills
        /// history.
        /// </summary>
        public int PurgeDatabase(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings, PurgeHistory history) 
        {
            if (!settings.IsPurgeDatabase)
            {
                return 0;
            }
            progress.Report(new ProgressMessage("Initiating database purge", 0, ProgressTypes.Finish));
            try
            {
                int result = 0;
                using SqlDbContext context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True");
                DateTime baselineDate = DateTime.Now.AddMonths(settings.PurgeMonths * -1);

                // The count is taken before the delete, so it is the number reported and stored as
                // RecordsPurged.
                result = context.Processes.Where(p=>p.StartProcessTime <= baselineDate).Count();
                progress.Report(new ProgressMessage("Processes to purge: " + result, 0, ProgressTypes.Finish));

                // Cancellation is checked only here, before any row is deleted.
                if (ct.IsCancellationRequested) return result;

                //String interpolation does not work
                string sqlStatement = "DELETE FROM Processes WHERE StartProcessTime <= @Baselinedate";
                var sqlParameter = context.Database.GetDbConnection().CreateCommand().CreateParameter();
                sqlParameter.ParameterName = "@Baselinedate";
                sqlParameter.Value = baselineDate;
                // The date is sent as a command parameter, and the rows are deleted by a single
                // statement without being loaded into the context.
                context.Database.ExecuteSqlRaw(sqlStatement, new[] { sqlParameter });
                context.SaveChanges();
                                

                //Remove attachments and importobjects; the active configuration's workflows and accounts stay
                var invalidWorkflows = context.Workflows.Where(p => !p.Processes.Any() && !p.IsActive);
                context.Workflows.RemoveRange(invalidWorkflows);

                var invalidAccounts = context.Accounts.Where(p => !p.Processes.Any() && !p.IsActive);
                context.Accounts.RemoveRange(invalidAccounts);
                context.SaveChanges();

                // Removes the imported objects left without live processes by the delete above.
                RemoveBaseRecords(context);

                history.PurgeSuccess = true;
                history.RecordsPurged = result;
                progress.Report(new ProgressMessage("Records purged: " + result, 0, ProgressTypes.Finish));
                return result;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                history.PurgeSuccess = false;
                history.PurgeNote += msg;

                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Deletes imported objects that have no live process, removing their attachment rows
        /// first, and commits both in one save.
        /// </summary>
        protected void RemoveBaseRecords(SqlDbContext context)
        {
            var importObjs = context.ImportedObjects
                .Where(p => !p.Processes.Any())
                .Include(q => q.Attachments).ToList();
            foreach (var importObj in importObjs)
            {
                context.Attachments.RemoveRange(importObj.Attachments);
            }
            context.ImportedObjects.RemoveRange(importObjs);
            context.SaveChanges();
        }

        /// <summary>
        /// Deletes archived files of statistics processes started at or before the baseline. It
        /// reads only the first batch of each process: its archived documents and original pages
        /// when file purging is on, and its message file when message purging is on. It returns the
        /// number of files deleted. A cancellation returns the count so far without filling
        /// history.
        /// </summary>
        public int PurgeArchivedFiles(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings, PurgeHistory history)
        {
            if ((!settings.IsPurgeArchivedFiles && !settings.IsPurgeArchivedMessage) || ct.IsCancellationRequested)
            {
                return 0;
            }

            progress.Report(new ProgressMessage("Initiating archived files purge", 0, ProgressTypes.Finish));

            try
            {
                int result = 0;
                using SqlDbContext context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True");
                DateTime baselineDate = DateTime.Now.AddMonths(settings.PurgeMonths * -1);

                foreach (StatsProcess stats in context.StatsProcesses.Where(p => p.StartProcessTime <= baselineDate)
                    .Include(p=>p.StatsExportBatches)
                    .ThenInclude(q=>q.StatsExportDocs).ToList())
                {
                    if (ct.IsCancellationRequested)
                    {
                        return result;
                    }
                    StatsExportBatch? batch = stats.StatsExportBatches.FirstOrDefault();
                    if (batch != null && batch.StatsExportDocs != null)
                    {
                        foreach (StatsExportDoc doc in batch.StatsExportDocs)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                return result;
                            }

                            if (settings.IsPurgeArchivedFiles)
                            {
                                // Each export document can have several archived document files,
                                // all of which are deleted.
                                foreach (var archivedDoc in context.ArchivedDocStructs.Where(d => d.BaseDocStructId == doc.Id).ToList())
                                {
                                    result += DeleteFile(archivedDoc.ArchivedDoc, settings);
                                }
                                result += DeleteFile(doc.ArchivedOrgPage, settings);
                            }
                        }
                        //Remove original xml message
                        if (settings.IsPurgeArchivedMessage)
                        {
                            result += DeleteFile(batch.ArchivedMessageFileName, settings);                            
                        }
                    }
                }

                history.PurgeSuccess = true;
                history.FilesPurged = result;
                progress.Report(new ProgressMessage("Files purged: " + result, 0, ProgressTypes.Finish));
                return result;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    msg += "\n\rInnerException: " + ex.InnerException?.ToString();
                    ex = ex.InnerException;
                }
                history.PurgeSuccess = false;
                history.PurgeNote = msg;

                throw new UpdateDbException(msg);
            }
        }

        /// <summary>
        /// Returns 1 when the file existed and was deleted, and 0 for an empty name or a missing
        /// file. A failed delete throws, and the caller wraps the error.
        /// </summary>
        int DeleteFile(string fileName, ArchivePurgeSettings settings)
        {            
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                File.Delete(fileName);
                return 1;
            }
            return 0;
        }
        #endregion
    }
}
