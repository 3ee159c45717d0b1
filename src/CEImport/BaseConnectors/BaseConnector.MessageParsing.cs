using Aspose.Email;
using Aspose.Email.Mapi;
using CEActExtraction;
using CEActExtraction.Settings;
using CEActFileConverter;
using CEActFileConverter.Settings;
using CEActMailNotification;
using CEActMerge;
using CEActMerge.Settings;
using CEActRecognition;
using CEActRemoval;
using CEActRemoval.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Settings;
using CEScriptObjects;
using CEStructures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Saves the incoming message, builds the document list, carries earlier OCR results over,
        /// fills in process tags, then either runs the workflow or stores it. When
        /// IgnoreErrorDocuments is set, a document that throws is kept as an error document and
        /// the remaining documents are still processed.
        /// </summary>
        protected void ParseMessage(BaseDocumentProcess docProcess)
        {
            //We log start process here instead of directly in controller to avoid having timestamp for first startprocess different from timestamp of the
            //return statements in this method, regardless of where ufound we abort this thread.
            LogStartProcessStep(docProcess, new ActivityContainer()
            {
                ActivityType = ActivityTypes.StartProcess,
                Name = "StartProcess",
                Id = new Guid("33333333-3333-3333-3333-333333333333")
            },
                    ActivityStates.StartProcess, false, false, false, docProcess.EntityProcess.ExternalProcessObjectPath);

            var workFlow = docProcess.SelectedWorkflow;

            int processId = docProcess.EntityProcess.Id;
            FileConverter fileConverter = new FileConverter(progress, processId, ct);


            // A folder import with no child documents is rejected before any message handling
            // starts.
            if (docProcess.CurrentFolder != null && !docProcess.Info.Children.Any())
            {
                throw new Exception("Folder does not contain any documents and cannot be processed");
            }

            // Collects the attachments that already hold OCR results, so those results can be
            // copied onto the matching documents after ProcessDoc has rebuilt the tree.
            List<WorkflowDocument> originalPartiallyValidDocs = new List<WorkflowDocument>();
            if (docProcess.CurrentMessage != null)
            {
                //Includes file after FileConverter
                docProcess.CurrentMessagePath = docProcess.GenerateMessageFileName();

                var contentSettings = docProcess.SelectedWorkflow.ContentSettings;

                docProcess.CurrentMessagePath = SaveMessageToPath(docProcess.CurrentMessage as MailMessage,contentSettings.MessageSaveFormat, docProcess.CurrentMessagePath, processId);
                // The originals are snapshotted before Children is cleared below. Clearing first
                // resets OriginalImportedFiles so a repeated call does not add duplicates.
                docProcess.OriginalImportedFiles.Clear();
                foreach (WorkflowDocument doc in docProcess.Info.Children)
                {
                    docProcess.OriginalImportedFiles.Add(new WorkflowDocument(doc.OriginalFileName, doc.StoredFullName) { OriginType = doc.OriginType });
                }
                //Clone current list of attachments to a Processresult.originalimportedfiles list

                foreach (WorkflowDocument doc in docProcess.Info.Children)
                {
                    // Only the first medium is checked. A document with no media gives null here
                    // and is not kept.
                    if (doc.Media.FirstOrDefault()?.OcrResults?.Any() == true)
                    {
                        originalPartiallyValidDocs.Add(doc);
                    }
                }
                // From here on, the saved message is the only root document. Its attachments have
                // to be rebuilt from it by ProcessDoc.
                docProcess.Info.Children.Clear();
                //Creates new list of attachments
                docProcess.Info.Children.Add(new WorkflowDocument("MainMessage.msg", docProcess.CurrentMessagePath) { OriginType = OriginTypes.MainMessageBeingProcessed });
                
            }
            else
            {
                // Without a mail message, the imported documents stay as the roots and are only
                // snapshotted.
                docProcess.OriginalImportedFiles.Clear();
                foreach (WorkflowDocument doc in docProcess.Info.Children)
                {
                    docProcess.OriginalImportedFiles.Add(new WorkflowDocument(doc.OriginalFileName, doc.StoredFullName) { OriginType = doc.OriginType });
                }
            }

            // Attachments is rebuilt from scratch, holding only the documents that ProcessDoc
            // accepts or that failed while errors are ignored.
            docProcess.Attachments.Clear();
            //Process attachments (ie documents to be included in the gate process
            for (int i = 0; i < docProcess.Info.Children.Count; i++)
            {
                WorkflowDocument doc = docProcess.Info.Children[i];
                try
                {

                    // A false result leaves the document out of Attachments without counting as an
                    // error.
                    if (ProcessDoc(doc, docProcess, fileConverter))
                    {
                        docProcess.Attachments.Add(doc);
                    }
                }
                catch(Exception ex)
                {
                    if (workFlow.IgnoreErrorDocuments)
                    {
                        // The message reads Media[0]. A failing document with no media would throw
                        // here instead of being logged.
                        progress.Report(new ProgressMessage($"Error processing doc: {doc.Media[0].FileName}. Doc will be ignored from further processing. Message: {ex.Message}", docProcess.ProcessId, ProgressTypes.Warning));
                        //Error on doc, will be ignored in further processing
                        docProcess.Attachments.Add(doc);
                        // The document is kept but marked ExportError, so later steps can pass
                        // over it.
                        doc.DocumentState.State = DocumentState.DocumentStates.ExportError;
                        doc.DocumentState.Note = $"General error: {ex.Message}";
                        //If we are processing with ignore error, do not fail - go on with the next document.
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }



            }
            // Child documents of error documents are cleared so that none of their descendants get
            // exported. If nothing exportable is left, the whole batch fails.
            if (workFlow.IgnoreErrorDocuments)
            {
                //If single file processes, do the cleanup here for export error
                foreach (var delDoc in docProcess.AllDocumentsAllLevelsError)
                {
                    delDoc.Children.Clear();
                }

                if (!docProcess.AllExportDocuments.Any())
                {
                    throw new Exception("Batch has no valid documents and cannot be processed");
                }
            }

            //Will we import message if not needed for rule matching?
            if (workFlow.ContentSettings.ImportMessageFile)
            {
                // Inserting at index 0 makes the message file the first page of the batch. This
                // runs after the error cleanup, so the message itself is never checked by it.
                progress.Report(new ProgressMessage("Adding message file as first page to the batch", docProcess.EntityProcess.Id));
                docProcess.Attachments.Insert(0, new WorkflowDocument(docProcess.CurrentMessagePath, docProcess.CurrentMessagePath)
                {
                    OriginType = OriginTypes.MainMessageBeingProcessed,
                });
            }

            // The import separates the batch into its documents: the volume count of a fresh run
            // charges the documents in this state.
            foreach (var doc in docProcess.AllExportDocumentsAll)
            {
                doc.DocumentState.ActivityType = ActivityTypes.Separation;
                doc.Info = docProcess.Info;
            }





            //Special handling
            docProcess.ProcessTag1 = !string.IsNullOrWhiteSpace(workFlow.ProcessTag1) ? BaseFieldPop.ConvertText(workFlow.ProcessTag1,docProcess) : string.Empty;
            // A blank tag template gives an empty string rather than null, the same rule as
            // ProcessTag1.
            docProcess.ProcessTag2 =  !string.IsNullOrWhiteSpace(workFlow.ProcessTag2) ? BaseFieldPop.ConvertText(workFlow.ProcessTag2,docProcess) : string.Empty;
            docProcess.ProcessTag3 =  !string.IsNullOrWhiteSpace(workFlow.ProcessTag3) ? BaseFieldPop.ConvertText(workFlow.ProcessTag3,docProcess) : string.Empty;
            docProcess.ProcessTag4 =  !string.IsNullOrWhiteSpace(workFlow.ProcessTag4) ? BaseFieldPop.ConvertText(workFlow.ProcessTag4,docProcess) : string.Empty;
            docProcess.ProcessTag5 =  !string.IsNullOrWhiteSpace(workFlow.ProcessTag5) ? BaseFieldPop.ConvertText(workFlow.ProcessTag5,docProcess) : string.Empty;
            if (!string.IsNullOrWhiteSpace(workFlow.ProcessTagDescription))
            {
                // eg $(Info.Attachments.Count) attachments to be processed with rule matchning
                docProcess.ProcessTagDescription = BaseFieldPop.ConvertText(workFlow.ProcessTagDescription, docProcess);
            }
            else
            {
                // Object types not listed here leave ProcessTagDescription unchanged.
                switch (docProcess.Info.ObjectType)
                {
                    case ImportObjectTypes.MailMessageFile:
                        docProcess.ProcessTagDescription = $"[FROM] {docProcess.Info.From} - [SUBJECT] {docProcess.Info.Subject}";
                        break;
                    case ImportObjectTypes.File:
                        docProcess.ProcessTagDescription = docProcess.Info.FileName;
                        break;
                    case ImportObjectTypes.Folder:
                        docProcess.ProcessTagDescription = docProcess.Info.FolderName;
                        break;
                    case ImportObjectTypes.MailMessageInFolder:
                        docProcess.ProcessTagDescription = docProcess.Info.MessageFileNameFull;
                        break;
                    case ImportObjectTypes.AttachmentInMail:
                        docProcess.ProcessTagDescription = docProcess.Info.FileName;
                        break;
                }
            }
            // Matching only runs for mail imports, because only those filled
            // originalPartiallyValidDocs.
            if (docProcess.CurrentMessage != null )
            {
                var allDocsAllLevels = docProcess.AllDocumentsAllLevels;

                foreach (var docSaved in originalPartiallyValidDocs)
                {
                    //Match on file name for all levels
                    foreach (var pendingDoc in allDocsAllLevels)
                    {
                        foreach (var medium in pendingDoc.Media)
                        {
                            //We are only checking files at "Pending" level now
                            if (pendingDoc.OriginalFileName.Equals(docSaved.OriginalFileName) && pendingDoc.StoredFullName.Equals(docSaved.StoredFullName.Replace( @"\A\",@"\A\0\")))
                            {
                                // Existing OCR results are never overwritten. Only empty or null
                                // results get filled from the saved document's first medium.
                                if (medium.OcrResults == null || !medium.OcrResults.Any())
                                {
                                    medium.OcrResults = docSaved.Media[0].OcrResults;
                                }
                            }
                        }
                    }
                }
            }

            //ExtInfo. Can not use CE engine to store header like info such as From, To, CC, BCC, etc. These will mix up within the batch file
            if (workFlow.StoreExtInfo)
                StoreExtInfo(docProcess);


            //Process workflow step by step
            if (BaseImporter.ActiveServiceSettings.IsProcessPendingBatches)
            {
                // With pending-batch processing, the start step is closed with state StartProcess
                // and the workflow runs now. Otherwise it is closed as ResultOk and the workflow
                // is only stored.
                ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.ResultOk, ActivityStates.StartProcess);
                ProcessWorkflow(fileConverter, docProcess, this, false, false, ProcessStates.InProcess);
            }
            else
            {
                ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.ResultOk, ActivityStates.ResultOk);
                StoreWorkflow(docProcess, this);
            }
        }

        /// <summary>
        /// Adds Zip and MSG files to the end of list
        /// </summary>
        /// <param name="sortedList"></param>
        /// <param name="attachments"></param>
        private void AddZipAndMsgToList(List<WorkflowDocument> sortedList, List<WorkflowDocument> attachments)
        {
            //First add zip-files to process last in the workflow
            foreach (var doc in attachments)
            {
                if (doc.OriginType == OriginTypes.InMailMessageZipArchive)
                    sortedList.Add(doc);
            }
            foreach (var doc in attachments)
            {
                if (doc.OriginType == OriginTypes.InMailMessageMsg)
                    sortedList.Add(doc);
            }
        }


        /// <summary>
        /// Returns 1 if a body document was added as a child of doc, and 0 if the content structure
        /// does not include the body.
        /// </summary>
        private int CheckSaveEmailBody(BaseDocumentProcess docProcess, WorkflowDocument doc, MailMessage msg, string msgFilePath, FileConverter fileConverter)
        {
            var workFlow = docProcess.SelectedWorkflow;
            BaseContentSettings contentSettings = workFlow.ContentSettings;

            int processId = docProcess.ProcessId;


            //1. Will we import body file?
            int hasBody = 0;
            // Only the four structures that include the body produce a body document.
            if ((contentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBody || contentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBodyAndMsg || contentSettings.ImportContentStructure == MailImportContentStructures.Body || contentSettings.ImportContentStructure == MailImportContentStructures.BodyAndAttachments))
            {
                progress.Report(new ProgressMessage("Saving email body", processId));

                try
                {
                    //Msg body: convert msg file to PDF instead of MailMessage
                    string convertedBodyFileName = Path.Combine(Path.GetDirectoryName(doc.StoredFullName), Path.GetFileNameWithoutExtension(doc.StoredFullName));
                    string convertedBodyMsgFilePath = "";
                    //Ensures that email body is saved to disk and converted
                    if (contentSettings.GenerateBodyInSeparateProcess)
                    {
                        // Conversion runs through a ProcessInitializer working from the message
                        // file path. The else branch converts the in-memory MailMessage.
                        convertedBodyMsgFilePath = new ProcessInitializer(progress, processId).ConvertHtmlBody(msgFilePath, docProcess.GenerateBodyFileNameEmbedded(convertedBodyFileName), workFlow.GetActivityByType<ConvertSettings>(), contentSettings.BodyWithMessageHeader);
                    }
                    else
                    {
                        convertedBodyMsgFilePath = fileConverter.ConvertHtmlBody(msg, docProcess.GenerateBodyFileNameEmbedded(convertedBodyFileName), workFlow.GetActivityByType<ConvertSettings>(), contentSettings.BodyWithMessageHeader);
                    }

                    //Attach as child of file
                    var docChild = new WorkflowDocument(convertedBodyMsgFilePath, convertedBodyMsgFilePath)
                    {
                        OriginType = OriginTypes.ProcessedEmail,
                        Parent = doc
                    };

                    docChild.OriginalObjectFileName = doc.StoredFullName;
                    //This will instruct FileConverter to select MediumTypes.Odt for this file
                    docChild.Media[0].IsGenerated = true;

                    doc.Children.Add(docChild);
                    hasBody = 1;

                    // Any UserFileNameContentType other than Subject or FileName throws here. The
                    // exception is then wrapped by the catch below.
                    switch (contentSettings.UserFileNameContentType)
                    {
                        case UserFileNameContentTypes.Subject:

                            var rmi = RemoveInvalidPathChars(msg.Subject, false);
                            // Subjects are cut to their first 200 characters after invalid path
                            // characters are removed. For example, a 250-character subject keeps
                            // 200.
                            if (rmi.Length > 200)
                            {
                                docChild.UserFileName = rmi.Substring(0, 200);
                            }
                            else
                            {
                                docChild.UserFileName = rmi;
                            }

                            break;
                        case UserFileNameContentTypes.FileName:
                            // For the FileName option, a user file name is only set when the
                            // parent is a mail message. Other parents keep the default.
                            if (doc.OriginType == OriginTypes.MainMessageBeingProcessed || doc.OriginType == OriginTypes.InMailMessageMsg)
                            {
                                docChild.UserFileName = RemoveInvalidPathChars(Path.GetFileNameWithoutExtension(doc.OriginalFileName), false);
                            }

                            break;
                        default:
                            throw new Exception($"Unhandled UserFileNameContentType: {contentSettings.UserFileNameContentType.ToString()}");

                    }
                }
                catch (Exception ex)
                {
                    // Only the inner message is kept, so the original stack trace and exception
                    // type are lost.
                    throw new Exception($"Error saving message to memorystream for embedded message: {ex.Message}");
                }

            }

            return hasBody;
        }




    }
}
