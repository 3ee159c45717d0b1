/*
 * Contract that runs an export workflow for a document process and archives message or reply
 * errors.
 */
namespace CEImport.Settings;

public interface IExportHandler {
  bool ProcessWorkflow(CEActFileConverter.FileConverter fileConverter, BaseDocumentProcess docProcess);
  void ArchiveMessageError(BaseDocumentProcess docProcess);
  void ArchiveMessageReplyError(BaseDocumentProcess docProcess);
}
