/*
 * Defines what an import source handler must provide. The constructor keeps the progress sink,
 * cancellation token and process id in protected fields for subclasses to use. The abstract
 * members cover connecting with an account, listing folders or files in the way the account's
 * trigger selects, transferring, moving and deleting, and writing or clearing the state files
 * whose names the caller passes.
 */
using CECommon.Structures;
using CEImport.Settings;
using CEScriptObjects;

namespace CEImport
{
    /// <summary>
    /// Access to the source store of an account (listing, download, state files); the connector
    /// works through it, FileSystemHandler implements it for folders.
    /// </summary>
    public abstract class BaseHandler
    {
        protected BaseHandler(IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
        {
            this.progress = progress;
            this.ct = ct;
            this.processId = processId;
        }

        protected IProgress<ProgressMessage> progress;
        protected CancellationToken ct;
        protected int processId;

        public string HandlerName { get; protected set; }

        public abstract void Connect(BaseAccountSettings account);
        public abstract List<CEFileInfo> ListFoldersByDateModified(BaseAccountSettings account, string parentFolder);
        public abstract List<CEFileInfo> ListFoldersByTriggerSimple(BaseAccountSettings account, string parentFolder);
        public abstract List<CEFileInfo> ListFilesByDateModified(BaseAccountSettings account, string parentFolder);
        public abstract List<CEFileInfo> ListFilesByTriggerSimple(BaseAccountSettings account, string parentFolder);
        /// <summary>
        /// Trigger-XML listing, unlike the other listing calls, receives the pattern to match and a
        /// test flag. Script listing returns whole batches rather than single file entries.
        /// </summary>
        public abstract List<CEFileInfo> ListFilesByTriggerXml(BaseAccountSettings account, string parentFolder, string triggerRegex, bool isTest);
        public abstract List<SCFileImportBatch> ListFilesByScript(BaseAccountSettings account, string parentFolder, string scriptClass, bool isTest);
        public abstract void Upload(string fileName, string fileContent);
        public abstract void DownloadFile(CEFileInfo file, string targetFile);
        public abstract void MoveFile(string file, string targetFile);
        public abstract void DeleteFile(string file);
        public abstract void DeleteFolder(string file);
        /// <summary>
        /// Being protected internal, the state-file members can be called by any code in this
        /// assembly, not only by subclasses.
        /// </summary>
        protected internal abstract void ClearStateFiles(string bsyFileName);
        protected internal abstract void GenerateBsyFile(string bsyFileName);
        protected internal abstract void GenerateErrFile(string errFileName, string errText);
    }
}
