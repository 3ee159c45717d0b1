/*
 * Breaks an imported e-mail into child documents and sends most extracted pieces back through a
 * common dispatcher. CheckExtractMessage loads the .eml or .msg with Aspose.Email and copies id,
 * date, subject and addresses onto the document. It then hands the body to CheckSaveEmailBody and
 * saves regular attachments, inline resources and alternate-view resources as numbered files in a
 * folder beside the stored file. Each saved piece goes to ProcessDoc, which passes messages back
 * to CheckExtractMessage, archives to CheckExtractZipFile and everything else to
 * ProcessAttachment, so nested content is unpacked recursively. ProcessDoc's result decides
 * whether a piece becomes a child, and the children are finally reordered or dropped per
 * ImportContentStructure.
 */
using Aspose.Email;
using Azure;
using CEActFileConverter;
using CECommon;
using CECommon.Exceptions;
using CECommon.Structures;
using CEImport.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using MailAttachmentTypes = CECommon.Structures.MailAttachmentTypes;
using MailAddress = CECommon.Structures.MailAddress;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Abstract base class for connectors that retrieve documents from source systems.
    /// Handles documents performing document structure like email body, attachments or zip file content extraction.
    /// </summary>
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Unpacks an .eml or .msg document into child documents: the body first, then attachments,
        /// inline resources and embedded messages, each saved under a folder named after the stored
        /// file. The children are then reordered or trimmed to match ImportContentStructure.
        /// Nothing happens unless MailImportHandling is Extract. On failure the document
        /// is either marked as an Exception and kept, or the error is rethrown, depending on
        /// IgnoreErrorDocuments.
        /// </summary>
        private void CheckExtractMessage(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
        {
            Workflow workflow = docProcess.SelectedWorkflow;
            BaseContentSettings baseContentSettings = workflow.ContentSettings;
            // The type is decided by the media file's extension, lowercased, not by
            // OriginalFileName; for example a media path ending in Mail.MSG gives .msg.
            string spOriginalExtension = System.IO.Path.GetExtension(doc.Media[0].FileName.ToLower());
            int processId = docProcess.ProcessId;
            // Folder for extracted pieces: the stored file's path without its extension, e.g. a
            // stored file store\12.msg gives store\12. Every attachment, resource and embedded
            // message below is saved into it under a numeric name.
            string dirAtt = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(doc.StoredFullName),
                System.IO.Path.GetFileNameWithoutExtension(doc.StoredFullName));
            
            // Label used only in progress messages and exception texts; it is reassigned for each
            // attachment further down.
            string messageFile = "";
            if (spOriginalExtension.Equals(".eml") || spOriginalExtension.Equals(".msg"))
            {

                // Any other MailImportHandling leaves the document untouched, with no children and
                // no message metadata set here.
                if (baseContentSettings.MailImportHandling == MailImportHandling.Extract)
                {

                    // Created before loading because attachments, inline resources and embedded
                    // messages are all written into this folder.
                    if (!Directory.Exists(dirAtt))
                    {
                        Directory.CreateDirectory(dirAtt);
                    }
                    MailMessage msgMessage = null;
                    // With IsStoreInfoAttachments the label shows the original name wrapped in [*]
                    // markers, e.g. report.msg becomes [*]report[*].msg; otherwise it is just the
                    // stored file name.
                    if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                    {
                        messageFile = "[*]" + System.IO.Path.GetFileNameWithoutExtension(doc.OriginalFileName) +
                             "[*]" + System.IO.Path.GetExtension(doc.OriginalFileName);
                        
                    }
                    else
                    {
                        messageFile = System.IO.Path.GetFileName(doc.StoredFullName);
                    }
                    // Reported before loading, so the label appears in progress output even when
                    // the load then fails.
                    progress.Report(new ProgressMessage("Setting attachment for import: " + messageFile, processId));
                    // Load failures have their own handler: documents of origin ImportData always
                    // rethrow, while others are marked Exception when IgnoreErrorDocuments is set
                    // and the method returns before any metadata or children are set.
                    try
                    {
                        switch (spOriginalExtension)
                        {
                            case ".eml":
                                msgMessage = MailMessage.Load(doc.Media[0].FileName, new EmlLoadOptions());
                                break;
                            case ".msg":
                                msgMessage = MailMessage.Load(doc.Media[0].FileName, new MsgLoadOptions());
                                break;
                            default:
                                throw new Exception("Unhandled message file type: " + doc.Media[0].FileName);
                        };

                    }
                    catch (Exception ex)
                    {
                        if (workflow.IgnoreErrorDocuments && doc.OriginType != OriginTypes.ImportData)
                        {
                            doc.OriginType = OriginTypes.Email;
                            doc.DocumentState.State = DocumentState.DocumentStates.Exception;
                            doc.DocumentState.Note = ex.Message;
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // ImportData keeps its origin; any other document becomes Email.
                    if (doc.OriginType != OriginTypes.ImportData)
                    {
                        doc.OriginType = OriginTypes.Email;
                    }

                    // Ids that are blank or shorter than four characters are replaced by E_
                    // followed by the SHA-1 of the stored file as formatted by BytesToString, so
                    // identical stored files get identical ids.
                    if (String.IsNullOrWhiteSpace(msgMessage.MessageId) || msgMessage.MessageId.Length < 4)
                    {
                        byte[] bytesHash = null;
                        if (doc.OriginType != OriginTypes.EmailBody)
                        {
                            // The whole file is hashed through a buffer of 1,200,000 bytes; both
                            // the stream and the hasher are disposed once the hash is computed.
                            using (var bs = new System.IO.BufferedStream(System.IO.File.OpenRead(doc.StoredFullName), 1200000))
                            using (SHA1 shaM = SHA1.Create())
                            {
                                bytesHash = shaM.ComputeHash(bs);
                            }
                        }
                        doc.MessageID = "E_" + BytesToString(bytesHash);
                        BaseImporter.AddMessage("---> Message ID not found, using generated hash value: " + doc.MessageID, docProcess.ProcessId);
                    }
                    else
                    {
                        doc.MessageID = msgMessage.MessageId;
                    }

                    // The message date is converted to local time before it is stored on the
                    // document.
                    doc.MessageDateReceived = msgMessage.Date.ToLocalTime();
                    doc.Subject = msgMessage.Subject;
                    // A missing sender still yields a MailAddress with empty strings, so this
                    // method never leaves MessageFrom null; a warning is reported instead.
                    if (msgMessage.From != null)
                    {
                        doc.MessageFrom = new MailAddress()
                        {
                            Address = msgMessage.From.Address,
                            DisplayName = msgMessage.From.DisplayName,
                            User = msgMessage.From.User
                        };
                    }
                    else
                    {
                        doc.MessageFrom = new MailAddress()
                        {
                            Address = "",
                            DisplayName = "",
                            User = ""
                        };
                        progress.Report(new ProgressMessage("Message FROM is empty", docProcess.ProcessId, ProgressTypes.Warning));
                    }
                    // To and CC are rebuilt as fresh lists, discarding earlier values, with one
                    // copied MailAddress per recipient in message order.
                    doc.MessageTo = new List<MailAddress>();
                    foreach (var address in msgMessage.To)
                    {
                        doc.MessageTo.Add(new MailAddress()
                        {
                            Address = address.Address,
                            DisplayName = address.DisplayName,
                            User = address.User
                        });
                    }
                    doc.MessageCC = new List<MailAddress>();
                    foreach (var address in msgMessage.CC)
                    {
                        doc.MessageCC.Add(new MailAddress()
                        {
                            Address = address.Address,
                            DisplayName = address.DisplayName,
                            User = address.User
                        });
                    }

                    // Insert the body first      

                    try
                    {
                        // Errors from the body step follow the same rule as load errors:
                        // ImportData rethrows, and others may be marked Exception and returned
                        // before any attachment is extracted.
                        CheckSaveEmailBody(docProcess, doc, msgMessage, doc.Media[0].FileName, fc);
                    }
                    catch (Exception exBody)
                    {
                        if (workflow.IgnoreErrorDocuments && doc.OriginType != OriginTypes.ImportData)
                        {
                            doc.OriginType = OriginTypes.Email;
                            doc.DocumentState.State = DocumentState.DocumentStates.Exception;
                            doc.DocumentState.Note = exBody.Message;
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Everything from extraction through reordering shares one handler. Unlike the
                    // earlier handlers, it does not look at origin ImportData, and children added
                    // before a failure remain in doc.Children unsorted.
                    try
                    {
                        // Attachments are extracted only for these four structures. For
                        // Attachments and Body the loops are skipped, so the reordering below
                        // works only on children already present. For None the pieces are saved
                        // and processed, then cleared.
                        if (baseContentSettings.ImportContentStructure == MailImportContentStructures.None ||
                            baseContentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBody ||
                            baseContentSettings.ImportContentStructure == MailImportContentStructures.BodyAndAttachments ||
                            baseContentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBodyAndMsg)
                        {
                            // One counter numbers the files for attachments, inline resources and
                            // alternate-view resources together, so names in dirAtt do not
                            // collide: e.g. two attachments become 1.pdf and 2.docx, and a
                            // following inline image 3.png.
                            int attachmentCount = 0;
                            foreach (Attachment attachment in msgMessage.Attachments)
                            {
                                string tempExtension;
                                // Attachments without a ContentDisposition are skipped, and with
                                // OnlyPdf every regular attachment is skipped; skipped ones do not
                                // advance the counter.
                                if (attachment.ContentDisposition != null &&
                                    baseContentSettings.ImportAttachmentType != MailAttachmentTypes.OnlyPdf)
                                {
                                    attachmentCount++;
                                    // attFileName is the child's display name; if stripping
                                    // invalid characters leaves nothing, it becomes Unknown.
                                    string attFileName = removeInvalidPathChars(attachment.Name);
                                    if (String.IsNullOrEmpty(attFileName))
                                    {
                                        attFileName = "Unknown";
                                    }
                                    // The extension comes from the lowercased original name, not
                                    // from attFileName, so an attachment named Unknown still keeps
                                    // the extension found on the attachment.
                                    tempExtension = System.IO.Path.GetExtension(removeInvalidPathChars(attachment.Name.ToLower()));
                                    // Starts as File and is raised to Email or Zip by the checks
                                    // below; the ordering at the end groups children by this
                                    // value.
                                    OriginTypes nextOriginType = OriginTypes.File;
                                    if (tempExtension.Equals(".msg") ||
                                        tempExtension.Equals(".eml") ||
                                        attachment.ContentType.MediaType.Equals("message/rfc822"))
                                    {
                                        

                                        // A message part whose name lacks .msg or .eml is given
                                        // .msg, e.g. Forwarded becomes Forwarded.msg, so it is
                                        // treated as a message from here on.
                                        if (!tempExtension.Equals(".msg") && !tempExtension.Equals(".eml")
                                            && attachment.ContentType.MediaType.Equals("message/rfc822"))
                                        {
                                            attFileName += ".msg";
                                            tempExtension = ".msg";
                                        }
                                        // Embedded messages never reach the archive check or the
                                        // normal save below, because each case ends in continue or
                                        // throw. Error throws into the shared handler further
                                        // down, where IgnoreErrorDocuments decides whether the
                                        // whole message is marked Exception.
                                        EmbeddedMessageHandling emh = workflow.ContentSettings.EmbeddedMessageHandling;
                                        switch (emh)
                                        {
                                            case EmbeddedMessageHandling.Ignore:
                                                progress.Report(new ProgressMessage("\t\tIgnoring embedded message: " + messageFile, processId));
                                                continue;
                                            case EmbeddedMessageHandling.Error:
                                                throw new UnsupportedTypeException("Embedded messages are not allowed: " + messageFile);
                                            case EmbeddedMessageHandling.ImportAsMessage:
                                                progress.Report(new ProgressMessage("Setting embedded message for import without parsing: " + messageFile, processId));
                                                nextOriginType = OriginTypes.Email;

                                                // The attachment is written to memory and reloaded
                                                // as a MailMessage; resetting the position to 0 is
                                                // needed, or Load would start reading at the end of
                                                // the written data.
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    attachment.Save(ms);
                                                    ms.Position = 0;
                                                    // Base path handed to SaveMessageFileEmbedded:
                                                    // dirAtt joined with the counter and no extension,
                                                    // e.g. the folder plus 3.
                                                    string origFile = System.IO.Path.Combine(dirAtt, attachmentCount.ToString());

                                                    MailMessage attMessage = MailMessage.Load(ms);

                                                    string htmlFile = SaveMessageFileEmbedded(attMessage, docProcess, origFile);

                                                    // The child points at the path
                                                    // SaveMessageFileEmbedded returns and is added
                                                    // without going through ProcessDoc, so its own
                                                    // attachments are not extracted.
                                                    WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(htmlFile))
                                                    {
                                                        Parent = doc,
                                                        OriginType = OriginTypes.Email
                                                    };
                                                    doc.Children.Add(nextDoc);
                                                    continue;
                                                }
                                            case EmbeddedMessageHandling.Parse:
                                                progress.Report(new ProgressMessage("Parsing embedded message file: " + messageFile, processId, ProgressTypes.Debug));
                                                nextOriginType = OriginTypes.Email;

                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    attachment.Save(ms);
                                                    ms.Position = 0;
                                                    string origFile = System.IO.Path.Combine(dirAtt, attachmentCount.ToString());

                                                    MailMessage attMessage = MailMessage.Load(ms);

                                                    string htmlFile = SaveMessageFileEmbedded(attMessage, docProcess, origFile);

                                                    WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(htmlFile))
                                                    {
                                                        Parent = doc,
                                                        OriginType = OriginTypes.Email
                                                    };
                                                    // Parse differs from ImportAsMessage only here: the
                                                    // child is processed recursively through ProcessDoc
                                                    // and is kept only when that returns true.
                                                    if (ProcessDoc(nextDoc, docProcess, fc))
                                                    {
                                                        doc.Children.Add(nextDoc);
                                                    }
                                                    continue;
                                                }
                                            default:
                                                continue;
                                        }
                                    }

                                    // messageFile now labels this attachment, e.g. the third
                                    // attachment scan.pdf gives 3.pdf, or [*]scan[*].pdf with
                                    // IsStoreInfoAttachments.
                                    if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                                    {
                                        messageFile = "[*]" + System.IO.Path.GetFileNameWithoutExtension(attFileName) +
                                        "[*]" + System.IO.Path.GetExtension(attFileName);

                                    }
                                    else
                                    {
                                        messageFile = attachmentCount.ToString() + System.IO.Path.GetExtension(attFileName);
                                    }
                                    // An archive is recognised when the extension without its dot
                                    // matches any ZipFileFormats description case-insensitively,
                                    // e.g. .zip is compared as zip.
                                    if (CECommon.EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.ToLower().Equals(tempExtension.ToLower().TrimStart('.'))))
                                    {
                                        nextOriginType = OriginTypes.Zip;
                                        switch (workflow.ContentSettings.ZipFileHandling)
                                        {
                                            case ZipFileHandling.Ignore:
                                                progress.Report(new ProgressMessage("\t\tIgnoring zip file: " + messageFile, processId));
                                                continue;
                                            case ZipFileHandling.Error:
                                                throw new UnsupportedTypeException("Zip files are not allowed: " + messageFile);
                                            // Every other handling keeps the archive and leaves
                                            // extraction to CheckExtractZipFile.
                                            case ZipFileHandling.Parse:
                                            default:
                                                // The file is written before ProcessDoc runs,
                                                // because ProcessDoc dispatches on the media path
                                                // and, for split archives, scans this folder for
                                                // sibling volumes.
                                                string attFullPath = System.IO.Path.Combine(dirAtt, attachmentCount.ToString() + tempExtension);
                                                WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(attFullPath)) { OriginType = nextOriginType, Parent = doc };
                                                attachment.Save(attFullPath);
                                                if (ProcessDoc(nextDoc, docProcess, fc))
                                                {
                                                    doc.Children.Add(nextDoc);
                                                }
                                                continue;
                                        }
                                    }
                                    else
                                    {
                                        // Ordinary attachments get the same numbered file. A false
                                        // result from ProcessDoc, e.g. for a later volume such as
                                        // data.7z.002, keeps the piece out of Children, although
                                        // its file stays on disk.
                                        string attFullPath = System.IO.Path.Combine(dirAtt, attachmentCount.ToString() + tempExtension);
                                        WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(attFullPath)) { OriginType = nextOriginType, Parent = doc };
                                        attachment.Save(attFullPath);
                                        if (ProcessDoc(nextDoc, docProcess, fc))
                                        {
                                            doc.Children.Add(nextDoc);
                                        }
                                    }
                                }
                            }
                            // Inline resources take their name from ContentType.Name, or else from
                            // the ContentId before its @, e.g. image1.png@part gives image1.png; a
                            // resource with neither is skipped.
                            foreach (LinkedResource linkedResource in msgMessage.LinkedResources)
                            {
                                string attFileName = null;
                                if (!string.IsNullOrWhiteSpace(linkedResource.ContentType.Name))
                                {
                                    attFileName = removeInvalidPathChars(linkedResource.ContentType.Name);
                                }
                                else if (linkedResource.ContentId.Contains("@"))
                                {
                                    attFileName = removeInvalidPathChars(linkedResource.ContentId.Substring(0, linkedResource.ContentId.IndexOf("@")));
                                }
                                else
                                {
                                    // The counter still advances for a skipped resource, leaving a
                                    // gap in the numbered file names.
                                    attachmentCount++;
                                    progress.Report(new ProgressMessage("Inline attachment has no filename and will be ignored. ContentID: " + linkedResource.ContentId));
                                    continue;
                                }
                                // Inline resources are imported unless ImportAttachmentType is
                                // OnlyBody, and PDFs are imported even then. Unlike regular
                                // attachments they ignore EmbeddedMessageHandling and
                                // ZipFileHandling: message and archive resources only get an Email
                                // or Zip origin and go straight to ProcessDoc.
                                if (baseContentSettings.ImportAttachmentType != MailAttachmentTypes.OnlyBody ||
                                    System.IO.Path.GetExtension(attFileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    attachmentCount++;
                                    string tempExtension = System.IO.Path.GetExtension(removeInvalidPathChars(attFileName.ToLower()));
                                    OriginTypes nextOriginType = OriginTypes.File;
                                    if (tempExtension.Equals(".msg") ||
                                        tempExtension.Equals(".eml") ||
                                        linkedResource.ContentType.MediaType.Equals("message/rfc822"))
                                    {


                                        if (!tempExtension.Equals(".msg") && !tempExtension.Equals(".eml")
                                            && linkedResource.ContentType.MediaType.Equals("message/rfc822"))
                                        {
                                            attFileName += ".msg";
                                            tempExtension = ".msg";
                                        }
                                        nextOriginType = OriginTypes.Email;
                                    }
                                    // The archive test runs after the message test, so a resource
                                    // that matches both ends with origin Zip.
                                    if (CECommon.EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.ToLower().Equals(tempExtension.ToLower().TrimStart('.'))))
                                    {
                                        nextOriginType = OriginTypes.Zip;
                                    }
                                    string attFullPath = System.IO.Path.Combine(dirAtt, attachmentCount.ToString() + tempExtension);
                                    WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(attFullPath)) { OriginType = nextOriginType, Parent = doc };
                                    linkedResource.Save(attFullPath);
                                    if (ProcessDoc(nextDoc, docProcess, fc))
                                    {
                                        doc.Children.Add(nextDoc);
                                    }
                                }
                            }
                            // Resources linked from each alternate view go through the same
                            // naming, filtering and numbering as the message-level inline
                            // resources above, and they share the same counter.
                            foreach (AlternateView alternateView in msgMessage.AlternateViews)
                            {
                                foreach (LinkedResource linkedResource in alternateView.LinkedResources)
                                {
                                    string attFileName = null;
                                    if (!string.IsNullOrWhiteSpace(linkedResource.ContentType.Name))
                                    {
                                        attFileName = removeInvalidPathChars(linkedResource.ContentType.Name);
                                    }
                                    else if (linkedResource.ContentId.Contains("@"))
                                    {
                                        attFileName = removeInvalidPathChars(linkedResource.ContentId.Substring(0, linkedResource.ContentId.IndexOf("@")));
                                    }
                                    else
                                    {
                                        attachmentCount++;
                                        progress.Report(new ProgressMessage("Inline attachment has no filename and will be ignored. ContentID: " + linkedResource.ContentId));
                                        continue;
                                    }
                                    if (baseContentSettings.ImportAttachmentType != MailAttachmentTypes.OnlyBody ||
                                        System.IO.Path.GetExtension(attFileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        attachmentCount++;
                                        string tempExtension = System.IO.Path.GetExtension(removeInvalidPathChars(attFileName.ToLower()));
                                        OriginTypes nextOriginType = OriginTypes.File;
                                        if (tempExtension.Equals(".msg") ||
                                            tempExtension.Equals(".eml") ||
                                            linkedResource.ContentType.MediaType.Equals("message/rfc822"))
                                        {


                                            if (!tempExtension.Equals(".msg") && !tempExtension.Equals(".eml")
                                                && linkedResource.ContentType.MediaType.Equals("message/rfc822"))
                                            {
                                                attFileName += ".msg";
                                                tempExtension = ".msg";
                                            }
                                            nextOriginType = OriginTypes.Email;
                                        }
                                        if (CECommon.EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.ToLower().Equals(tempExtension.ToLower().TrimStart('.'))))
                                        {
                                            nextOriginType = OriginTypes.Zip;
                                        }
                                        string attFullPath = System.IO.Path.Combine(dirAtt, attachmentCount.ToString() + tempExtension);
                                        WorkflowDocument nextDoc = new WorkflowDocument(attFileName, new Medium(attFullPath)) { OriginType = nextOriginType, Parent = doc };                                        
                                        linkedResource.Save(attFullPath);
                                        if (ProcessDoc(nextDoc, docProcess, fc))
                                        {
                                            doc.Children.Add(nextDoc);
                                        }
                                    }
                                }
                            }

                        }
                        // Reordering groups doc.Children by OriginType: EmailBody, Email for
                        // nested messages, Zip for archives, and anything else as a plain file. A
                        // structure value not matched by any case leaves sortedChildren empty, so
                        // all children are dropped.
                        MailImportContentStructures contentStructure = workflow.ContentSettings.ImportContentStructure;
                        List<WorkflowDocument> sortedChildren = new List<WorkflowDocument>();

                        switch (contentStructure)
                        {
                            case MailImportContentStructures.None:
                                doc.Children.Clear();
                                break;
                            // Keeps plain files and any EmailBody child in their current order,
                            // then passes the list and the full children to AddZipAndMsgToList.
                            case MailImportContentStructures.Attachments:
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType != OriginTypes.Email && p.OriginType != OriginTypes.Zip)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                AddZipAndMsgToList(sortedChildren, doc.Children);
                                break;
                            // Plain files come first, then whatever AddZipAndMsgToList appends,
                            // and EmailBody children come last.
                            case MailImportContentStructures.AttachmentsAndBody:
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType != OriginTypes.Email && p.OriginType != OriginTypes.Zip
                                        && p.OriginType != OriginTypes.EmailBody)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                AddZipAndMsgToList(sortedChildren, doc.Children);
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType == OriginTypes.EmailBody)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                break;
                            // Four passes append plain files, then archives, then EmailBody, then
                            // nested messages; each pass keeps the order in which the children
                            // were added.
                            case MailImportContentStructures.AttachmentsAndBodyAndMsg:
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType != OriginTypes.Email
                                        && p.OriginType != OriginTypes.Zip
                                        && p.OriginType != OriginTypes.EmailBody)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType == OriginTypes.Zip)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType == OriginTypes.EmailBody)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType == OriginTypes.Email)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }
                                break;
                            // Uses the same selection as Attachments, so any EmailBody child keeps
                            // its position among the plain files instead of moving.
                            case MailImportContentStructures.BodyAndAttachments:
                                foreach (WorkflowDocument p in doc.Children)
                                {
                                    if (p.OriginType != OriginTypes.Email && p.OriginType != OriginTypes.Zip)
                                    {
                                        sortedChildren.Add(p);
                                    }
                                }

                                AddZipAndMsgToList(sortedChildren, doc.Children);
                                break;
                            // Keeps only the first child whose origin is EmailBody or Email, in
                            // the order the children were added.
                            case MailImportContentStructures.Body:
                                WorkflowDocument p2 = doc.Children.FirstOrDefault(p => p.OriginType == OriginTypes.EmailBody || p.OriginType == OriginTypes.Email);
                                sortedChildren.Add(p2);
                                break;
                        }
                        // For None, sortedChildren is still empty at this point, so the document
                        // ends with no children.
                        doc.Children.Clear();
                        doc.Children.AddRange(sortedChildren);
                    }
                    catch(Exception ex)
                    {
                        // The note is the fixed text followed by the exception message, and the
                        // origin becomes Email even for ImportData documents.
                        if (workflow.IgnoreErrorDocuments)
                        {
                            progress.Report(new ProgressMessage("Error processing message: " + doc.Media[0].FileName 
                                + ". Message will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Warning));
                            doc.OriginType = OriginTypes.Email;
                            doc.DocumentState.State = DocumentState.DocumentStates.Exception;
                            doc.DocumentState.Note = "Message contains invalid content and cannot be processed" + ex.Message;
                            return;
                        }
                        else
                        {
                            throw;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Routes one extracted child by type and reports whether the caller should keep it in
        /// Children. Later volumes of split archives return false, so only the first volume becomes
        /// a child. Messages go to CheckExtractMessage, archives to CheckExtractZipFile, and
        /// anything else to ProcessAttachment, whose result is passed on. Together with
        /// CheckExtractMessage this recurses through nested messages.
        /// </summary>
        private bool ProcessDoc(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
        {
            // Volume detection looks at OriginalFileName, the name taken from the mail, while the
            // media file created by CheckExtractMessage has a numeric name; e.g. data.7z.002
            // matches and is rejected below, while data.7z.001 passes.
            Regex re = new Regex(".7z.\\d{3}");
            bool new7Z = false;
            try
            {
                if (re.IsMatch(doc.OriginalFileName))
                {
                    new7Z = true;
                    if (!doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                else if (doc.OriginalFileName.EndsWith("rar", StringComparison.OrdinalIgnoreCase))
                {
                    // For rar, names such as data.part3.rar are rejected and only data.part1.rar
                    // proceeds; a single data.rar does not match the pattern and proceeds as well.
                    re = new Regex(".part[0-9]{1,3}.rar");
                    if (re.IsMatch(doc.OriginalFileName) && !doc.OriginalFileName.EndsWith("part1.rar", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                // The extension of the saved file decides dispatch. For a 7z first volume saved as
                // 4.001 this gives .001, which is why the 7z branch overrides it.
                string ext = System.IO.Path.GetExtension(doc.Media[0].FileName.ToLower());
                bool isMultipartArchive = doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase) ||
                        doc.OriginalFileName.EndsWith(".part1.rar", StringComparison.OrdinalIgnoreCase);
                List<string> tempSplitParts = new List<string>();
                if (isMultipartArchive)
                {
                    if (new7Z)
                    {
                        // Set without a dot; the archive test below strips dots, so 7z and .7z
                        // compare the same.
                        ext = "7z";
                        // Sibling volumes in the same folder (files with a three-digit numeric
                        // extension above 1) are copied next to the first volume under its base
                        // name, e.g. with first volume 4.001 a file 5.002 is copied to 4.002. An
                        // existing target is reused, and every copy is listed for deletion after
                        // extraction.
                        string correctFileName = doc.Media[0].FileName.Substring(0, doc.Media[0].FileName.Length - 4);
                        string[] files = Directory.GetFiles(System.IO.Path.GetDirectoryName(doc.Media[0].FileName));
                        int fileNo = 0;
                        foreach (string file in files)
                        {
                            string ext1 = System.IO.Path.GetExtension(file).TrimStart('.');
                            if (ext1.Length == 3 && int.TryParse(ext1, out fileNo) && fileNo > 1)
                            {
                                string correctFileName2 = correctFileName + file.Substring(file.Length - 4);
                                if (!System.IO.File.Exists(correctFileName2))
                                {
                                    System.IO.File.Copy(file, correctFileName2);
                                }
                                tempSplitParts.Add(correctFileName2);
                            }
                        }
                    }
                    else
                    {
                        // Every file in the folder matching digits, any character and rar is
                        // copied to the first part's base name plus .partN.rar, numbered in the
                        // order Directory.GetFiles returns them, e.g. 4.rar becomes 4.part1.rar
                        // and 5.rar becomes 4.part2.rar. The media path switches to the part1
                        // copy, and only later parts go into tempSplitParts.
                        string correctFileName = doc.Media[0].FileName.Substring(0, doc.Media[0].FileName.Length - 4);
                        string[] files = Directory.GetFiles(System.IO.Path.GetDirectoryName(doc.Media[0].FileName));
                        int fileNo = 0;
                        re = new Regex("[0-9]{1,3}.rar");
                        foreach (string file in files)
                        {
                            if (re.IsMatch(file))
                            {
                                fileNo = fileNo + 1;
                                string correctFileName2 = correctFileName + ".part" + fileNo + ".rar";
                                if (!System.IO.File.Exists(correctFileName2))
                                {
                                    System.IO.File.Copy(file, correctFileName2, true);
                                }
                                if (fileNo == 1)
                                {
                                    doc.Media[0].FileName = correctFileName2;
                                }
                                else
                                {
                                    tempSplitParts.Add(correctFileName2);
                                }
                            }
                        }
                    }
                }
                // Messages recurse into CheckExtractMessage and are kept in every case, even when
                // that call marked the child Exception.
                if (ext.Equals(".eml") || ext.Equals(".msg"))
                {
                    CheckExtractMessage(doc, docProcess, fc);
                    return true;
                }
                else if(EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(p => p.Value.ToLower().Equals(ext.Replace(".", ""), StringComparison.OrdinalIgnoreCase)))
                {                    
                    CheckExtractZipFile(doc, docProcess, fc);
                    // Temporary volume copies are deleted only after CheckExtractZipFile returns;
                    // if it throws, the catch below runs and the copies stay.
                    if (tempSplitParts.Any())
                    {
                        foreach (string origfile in tempSplitParts)
                        {
                            File.Delete(origfile);
                        }
                    }
                    return true;
                }
                else
                {
                    return ProcessAttachment(doc, docProcess, fc);
                }
            }
            catch (Exception ex)
            {
                // With IgnoreErrorDocuments the failed child is marked Exception and true is
                // returned, so the caller still adds it to Children with its note. Otherwise the
                // exception propagates to the caller's handler, which applies the same setting to
                // the parent message.
                if (docProcess.SelectedWorkflow.IgnoreErrorDocuments)
                {
                    progress.Report(new ProgressMessage("Error processing message: " + doc.Media[0].FileName +
                        ". Message will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Warning));
                    doc.DocumentState.State = DocumentState.DocumentStates.Exception;
                    doc.DocumentState.Note = "File cannot be processed: " + ex.Message;
                    return true;
                }
                else
                {
                    throw;
                }

            }
        }
    }
}
