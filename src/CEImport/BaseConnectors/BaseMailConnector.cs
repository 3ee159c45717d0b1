/*
 * Provides the mail-specific layer over BaseConnector: derived connectors must implement Import,
 * and may override the rule-matching, download, move, delete and folder-cleanup hooks, which
 * otherwise throw NotImplementedException or, for RemoveEmptyParentFolders, do nothing.
 * RollBackProcess undoes a started process. For anything but an imported message file, it moves an
 * Exchange message from its processing folder back to its source folder, optionally deletes the
 * stored process record, and then runs the base rollback.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using CEActExtraction;
using CEActExtraction.Settings;
using CEActExtInfoExport.Settings;
using CEActFileConverter;
using CEActFileConverter.Settings;
using CEActRemoval;
using CEActRemoval.Settings;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using CEScriptObjects;
using CEStructures;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CEImport.BaseConnectors
{
    public abstract class BaseMailConnector : BaseConnector
    {
        public abstract void Import(BaseAccountSettings account, int userIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports);

        private object thisLock = new object();

        public BaseMailConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct) : base(imp, isTest, progress, ct)
        {
            // In test mode no ReportDataHandler is created here, so the field keeps whatever the
            // base constructor gave it.
            if (!isTest)
            {
                ReportDataHandler = new ReportDataHandler(BaseFieldPop, progress, ct);
            }
        }

        public virtual bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors)
        {
            throw new NotImplementedException();
        }

        public virtual void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName)
        {
            throw new NotImplementedException();
        }

        public virtual void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName)
        {
            throw new NotImplementedException();
        }


        public virtual void MoveMessageManualAction(BaseDocumentProcess docProcess, BaseAccountSettings account, int userIndex, string messageUri, string folderName, string targetFolderName, int processId, bool ignoreNotFound, bool setReadFlag = true)
        {
            throw new NotImplementedException();
        }
        public virtual void DeleteMessageManualAction(BaseDocumentProcess docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId)
        {
            throw new NotImplementedException();
        }
        public virtual void RemoveEmptyParentFolders()
        {
        }

        /// <summary>
        /// For ImportObjectTypes.ImportMessageFile the whole method is skipped, including the base
        /// rollback.
        /// </summary>
        public override void RollBackProcess(BaseDocumentProcess docProcess, bool removeProcess = true)
        {
            //import messages is treated differently
            if (docProcess.Info.ObjectType != ImportObjectTypes.ImportMessageFile)
            {
                //Only if we have moved the file and we have a process directory with the file then move it back and remove the message
                //Exchange moved back in all cases
                if (!string.IsNullOrWhiteSpace(docProcess.ProcessingMailFolder))
                {
                    var account = docProcess.AccountSettings;
                    var accountType = account.AccountType;

                    // Only Exchange accounts get the message moved back; Pst throws, and any other
                    // account type skips the move.
                    if (accountType == AccountTypes.Exchange)
                    {
                        // A separate connector built by the factory performs the move, with no
                        // progress reporter and a default cancellation token, so it is independent
                        // of this instance.
                        BaseMailConnector mailConnector = MailConnectorFactory.Create(account, null, false, null, default);
                        // The user index is found by matching both the user name and the filled
                        // mailbox of the process's current user.
                        int index = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                        // The message goes from ProcessingMailFolder back to SrcMailFolder, with
                        // ignoreNotFound passed as true.
                        mailConnector.MoveMessageManualAction(docProcess, account, index, docProcess.UniqueUri, docProcess.ProcessingMailFolder, docProcess.SrcMailFolder, docProcess.ProcessId, true);
                    }
                    else if (accountType == AccountTypes.Pst)
                    {
                        throw new NotImplementedException();
                    }
                }

                if (removeProcess)
                {
                    // A bare handler with null arguments is enough here because it only deletes
                    // the process row by id.
                    ReportDataHandler reportDataHandler = new ReportDataHandler(null, null, default);
                    reportDataHandler.RemoveProcess(docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings);
                }
                base.RollBackProcess(docProcess, removeProcess);
            }
        }
    }
}
