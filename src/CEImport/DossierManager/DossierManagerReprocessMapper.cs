/*
 * Maps a reprocess request onto an existing document process and its attachments. UpdateDocProcess
 * gives the process a new working folder under the source process's root and rewrites every
 * attachment path that pointed into the old session or account temp folder. It then copies
 * version, timing, account and workflow values from the source process and applies the dossier
 * metadata through ApplyDocProcessMetadata. UpdateAttachment works separately on one attachment:
 * it points its first medium at the metadata's PDF and metadata folder, and sets its dossier
 * fields, state and tags.
 */
using CECommon;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CEImport.DossierManager
{
    public static class DossierManagerReprocessMapper
    {
        public static void UpdateDocProcess(BaseDocumentProcess docProcess, DossierManagerReprocessMetadata metadata, BaseDocumentProcess sourceDocProcess, int processId)
        {
            // Both old folders are read before GenerateWorkingFolder, and the same properties are
            // read again after it as the new folders; UpdateInternalFolderPaths needs both pairs
            // to rewrite attachment paths.
            var oldSessionFolder = docProcess.SessionWorkingFolder;
            var oldAccountTempFolder = docProcess.AccountTempFolder;

            // A fresh GUID as the session name gives each reprocess run its own folder under the
            // source process's root.
            docProcess.GenerateWorkingFolder(sourceDocProcess.RootWorkingFolder, Guid.NewGuid().ToString(), "0");

            UpdateInternalFolderPaths(docProcess, oldSessionFolder, docProcess.SessionWorkingFolder, oldAccountTempFolder, docProcess.AccountTempFolder);

            // From here on the process takes its version, times, account settings and workflow
            // from sourceDocProcess rather than keeping its own earlier values.
            docProcess.IndexInMessageCollection = 0;
            docProcess.Version = sourceDocProcess.Version;
            docProcess.StartDownloadTime = sourceDocProcess.StartDownloadTime;
            docProcess.StartProcessTime = sourceDocProcess.StartProcessTime;
            docProcess.AccountSettingsId = sourceDocProcess.AccountSettingsId;
            docProcess.WorkflowId = sourceDocProcess.WorkflowId;

            ApplyDocProcessMetadata(docProcess, metadata, processId);
        }

        /// <summary>
        /// DossierId and VirtualTenantId are stored as strings, and a null OldState becomes its
        /// type's default value. Skipping everything before validation is switched on every time,
        /// whatever the metadata says.
        /// </summary>
        public static void ApplyDocProcessMetadata(BaseDocumentProcess docProcess, DossierManagerReprocessMetadata metadata, int processId)
        {
            // Characters that are invalid in file names are dropped, e.g. "A/B" becomes "AB"; a
            // null description stays null.
            docProcess.ProcessTagDescription = RemoveInvalidPathChars(metadata.TagDescription);
            docProcess.ProcessIdExternal = metadata.DossierId.ToString();
            docProcess.ProcessNameExternal = metadata.DossierName;
            docProcess.TenantIdExternal = metadata.VirtualTenantId.ToString();
            docProcess.TransactionIdExternal = metadata.TransactionId;
            docProcess.IsSkipAllBeforeValidation = true;
            docProcess.OldDocumentStateExternal = metadata.OldState.GetValueOrDefault();
            docProcess.ProcessIdTemp = processId;
        }

        /// <summary>
        /// Only Media[0] is changed, so the attachment must have at least one medium. The same
        /// instance it was given is changed in place and returned.
        /// </summary>
        public static WorkflowDocument UpdateAttachment(WorkflowDocument att, DossierManagerReprocessMetadata metadata)
        {
            var attMedium = att.Media[0];

            // set correct locations.
            var zPath = Path.Combine(metadata.MetaDataPath, "z");

            attMedium.FileName = metadata.PdfFilePath;

            attMedium.FileNameUnmodified = metadata.PdfFilePath;
            // OCR export and page files keep their file names but move under MetaDataPath. OCR
            // results go into its "z" subfolder; a document without an OCR export file keeps none.
            if (!string.IsNullOrEmpty(attMedium.OcrResultsExportFile))
            {
                attMedium.OcrResultsExportFile = Path.Combine(zPath, Path.GetFileName(attMedium.OcrResultsExportFile));
            }
            // Page files go straight under MetaDataPath, not under "z"; e.g. "C:\old\p1.png" with
            // MetaDataPath "D:\meta" becomes "D:\meta\p1.png".
            foreach (var page in attMedium.ValidationPages)
            {
                page.FileName = Path.Combine(metadata.MetaDataPath, Path.GetFileName(page.FileName));
            }

            att.UserFileName = metadata.UserFileName;
            att.DocumentIdExternal = metadata.DossierDocumentId;
            att.DocumentIdExternalInt = metadata.DossierDocumentIdInt;
            att.DossierDocumentParentId = metadata.DossierDocumentParentId;
            att.DossierDocumentIsExcluded = metadata.IsExcluded;
            att.DossierDocumentIsParent = metadata.IsParent;
            // An excluded document has all of its pages marked as zone-confirmed.
            if (metadata.IsExcluded)
            {
                att.DocumentState.State = DocumentState.DocumentStates.Excluded;
                att.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = true);
            }
            else
            {
                // Confirmation is cleared only for a document that was Excluded and is now
                // included; other documents keep their page flags. In both cases the state becomes
                // New and the removal details are reset.
                if (att.DocumentState.State == DocumentState.DocumentStates.Excluded)
                {
                    att.Media[0].ValidationPages.ForEach(page => page.IsZoneSelectionConfirmed = false);
                }
                att.DocumentState.State = DocumentState.DocumentStates.New;
                att.DossierDocumentDetachChildrenOnRemove = false;
                att.DossierDocumentCommentFromRemoving = string.Empty;
                att.DossierDocumentRefusalGroundsFromRemoving = string.Empty;
            }

            // "a||b|" gives ["a","b"] because empty entries are removed; null tags give an empty
            // list, never null.
            att.DocumentTags = metadata.DocumentTags?.Split("|", StringSplitOptions.RemoveEmptyEntries).ToList() ?? new List<string>();

            return att;
        }

        /// <summary>
        /// Builds the result one character at a time, skipping each character in the platform's
        /// invalid file-name set. Empty input returns empty.
        /// </summary>
        private static string RemoveInvalidPathChars(string s)
        {
            if (s == null) return null;
            var result = "";
            var invalids = Path.GetInvalidFileNameChars();
            foreach (var c in s) if (!invalids.Contains(c)) result += c;
            return result;
        }

        /// <summary>
        /// Every medium of every attachment is rewritten, including the unmodified file name, the
        /// OCR export file when set, and each validation page.
        /// </summary>
        private static void UpdateInternalFolderPaths(BaseDocumentProcess docProcess, string oldSessionFolder, string newSessionFolder, string oldAccountTempFolder, string newAccountTempFolder)
        {
            foreach (var attachment in docProcess.Attachments)
            {
                foreach (var medium in attachment.Media)
                {
                    medium.FileName = ReplacePath(medium.FileName, oldSessionFolder, newSessionFolder, oldAccountTempFolder, newAccountTempFolder);
                    medium.FileNameUnmodified = ReplacePath(medium.FileNameUnmodified, oldSessionFolder, newSessionFolder, oldAccountTempFolder, newAccountTempFolder);
                    if (!string.IsNullOrEmpty(medium.OcrResultsExportFile))
                    {
                        medium.OcrResultsExportFile = ReplacePath(medium.OcrResultsExportFile, oldSessionFolder, newSessionFolder, oldAccountTempFolder, newAccountTempFolder);
                    }
                    foreach (var vp in medium.ValidationPages)
                    {
                        vp.FileName = ReplacePath(vp.FileName, oldSessionFolder, newSessionFolder, oldAccountTempFolder, newAccountTempFolder);
                    }
                }
            }
        }

        private static string ReplacePath(string path, string oldSessionFolder, string newSessionFolder, string oldAccountTempFolder, string newAccountTempFolder)
        {
            // This is a plain substring replace, so a match anywhere in the path is replaced, not
            // only at the start. The session folder is replaced first, then the account temp
            // folder. A null path stays null. Both old folders must be non-empty, because
            // string.Replace rejects an empty old value.
            return path?.Replace(oldSessionFolder, newSessionFolder).Replace(oldAccountTempFolder, newAccountTempFolder);
        }
    }
}
