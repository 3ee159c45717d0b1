/*
 * Tests DossierManagerReprocessMapper. UpdateDocProcess must move a batch into new working folders
 * and re-root its media paths. It must also copy the workflow identity from a source batch and set
 * the external dossier fields. UpdateAttachment must then point the document's media at the
 * reprocess metadata paths and derive its state, zone confirmation and tags from the metadata
 * flags. A second test covers a document that has no OCR export file.
 */
using CECommon.Structures;
using CEImport.DossierManager;
using Xunit;

namespace CEImport.Tests
{
    public class DossierReprocessTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp root, and Dispose deletes that root.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("reprocess").FullName;

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void ReprocessMetadataMovesTheBatchToNewFoldersAndMarksItsDocument()
        {
            // The source batch provides the version, workflow id and account settings id that the
            // reprocessed batch must take over.
            var source = new BaseDocumentProcess { Version = "9.1", WorkflowId = Guid.NewGuid(), AccountSettingsId = Guid.NewGuid() };
            source.GenerateWorkingFolder(root, "Account1", "0");
            var batch = new BaseDocumentProcess();
            batch.GenerateWorkingFolder(root, "Account1", "3");
            // The folder path is kept here so the test can prove afterwards that the batch was
            // moved rather than left where it was.
            var oldFolder = batch.MsgWorkingFolder;
            // The media file, the OCR export file and the validation page all start inside the old
            // batch folders, so each one must be re-rooted by the move.
            var medium = new Medium(Path.Combine(batch.AttachmentWorkingFolder, "a.pdf")) { OcrResultsExportFile = Path.Combine(oldFolder, "a.xml") };
            medium.ValidationPages.Add(new ValidationPage { FileName = Path.Combine(oldFolder, "p1.png") });
            var att = new WorkflowDocument("a.pdf", medium);
            batch.Attachments.Add(att);
            var meta = new DossierManagerReprocessMetadata
            {
                TagDescription = "Tax/2024", DossierId = 12, DossierName = "Dossier 12", VirtualTenantId = Guid.NewGuid(), TransactionId = Guid.NewGuid(),
                OldState = 3, MetaDataPath = Path.Combine(root, "meta"), PdfFilePath = Path.Combine(root, "meta", "doc.pdf"), UserFileName = "doc.pdf",
                DossierDocumentIdInt = 5, IsExcluded = true, DocumentTags = "a||b",
            };

            // The value 42 becomes the batch's ProcessId. The old state 3 from the metadata
            // becomes OldDocumentStateExternal.
            DossierManagerReprocessMapper.UpdateDocProcess(batch, meta, source, 42);

            Assert.NotEqual(oldFolder, batch.MsgWorkingFolder);
            Assert.True(Directory.Exists(batch.MsgWorkingFolder));
            // StartsWith takes the prefix first, so each of these checks that a path now lies
            // under the new session folder.
            Assert.StartsWith(batch.SessionWorkingFolder, medium.FileName);
            Assert.StartsWith(batch.SessionWorkingFolder, medium.ValidationPages[0].FileName);
            Assert.StartsWith(batch.SessionWorkingFolder, medium.OcrResultsExportFile);
            Assert.Equal(("9.1", source.WorkflowId, source.AccountSettingsId, 0), (batch.Version, batch.WorkflowId, batch.AccountSettingsId, batch.IndexInMessageCollection));
            // The tag description loses its slash, and the numeric dossier id and the tenant guid
            // become strings.
            Assert.Equal(("Tax2024", "12", "Dossier 12", meta.VirtualTenantId.ToString(), meta.TransactionId), (batch.ProcessTagDescription, batch.ProcessIdExternal, batch.ProcessNameExternal, batch.TenantIdExternal, batch.TransactionIdExternal));
            Assert.True(batch.IsSkipAllBeforeValidation);
            Assert.Equal((3, 42), (batch.OldDocumentStateExternal, batch.ProcessId));

            DossierManagerReprocessMapper.UpdateAttachment(att, meta);
            Assert.Equal((meta.PdfFilePath, meta.PdfFilePath), (medium.FileName, medium.FileNameUnmodified));
            // The OCR export keeps its file name but moves to a "z" folder under the metadata
            // path. The validation page moves directly into the metadata path.
            Assert.Equal(Path.Combine(meta.MetaDataPath, "z", "a.xml"), medium.OcrResultsExportFile);
            Assert.Equal(Path.Combine(meta.MetaDataPath, "p1.png"), medium.ValidationPages[0].FileName);
            Assert.Equal(DocumentState.DocumentStates.Excluded, att.DocumentState.State);
            Assert.True(medium.ValidationPages[0].IsZoneSelectionConfirmed);
            // The "||" separator in the metadata tags splits "a||b" into two tags.
            Assert.Equal(new[] { "a", "b" }, att.DocumentTags);
            Assert.Equal(5L, att.DocumentIdExternalInt);

            // The same attachment is mapped a second time with the flags reversed. This shows the
            // state, the zone confirmation and the tags are reset, not just set.
            meta.IsExcluded = false;
            meta.DocumentTags = null;
            DossierManagerReprocessMapper.UpdateAttachment(att, meta);
            Assert.Equal(DocumentState.DocumentStates.New, att.DocumentState.State);
            Assert.False(medium.ValidationPages[0].IsZoneSelectionConfirmed);
            // A null tag string gives an empty tag list, not a null one.
            Assert.Empty(att.DocumentTags);
        }

        [Fact]
        public void ADocumentWithoutOcrExportFileIsMappedAndKeepsNone()
        {
            // The document is built from a bare path, so its medium has no OCR export file.
            var att = new WorkflowDocument("b.pdf", Path.Combine(root, "b.pdf"));

            DossierManagerReprocessMapper.UpdateAttachment(att, new DossierManagerReprocessMetadata { MetaDataPath = root, PdfFilePath = Path.Combine(root, "doc.pdf") });

            Assert.Equal(Path.Combine(root, "doc.pdf"), att.Media[0].FileName);
            Assert.Null(att.Media[0].OcrResultsExportFile);
        }
    }
}
