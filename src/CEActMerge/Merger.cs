/*
 * Merges, for each runnable document of a batch, all of its PDF media into one new PDF beside the
 * first of them. That merged PDF then takes the first PDF's position in the document's media list
 * and the merged PDFs are dropped from it. Execute walks the documents and hands each to MergePdf
 * with the settings cast to MergeSettings.
 */
using CEActMerge.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace CEActMerge
{
    /// <summary>
    /// Joins the PDF files of each document of a batch into one PDF file, written next to the first
    /// as "name_merged.pdf", which takes their place among the document's media.
    /// </summary>
    public class Merger : ActivityBase
    {
        public Merger(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.CanExecuteDocument))
            {
                ct.ThrowIfCancellationRequested();
                MergePdf((MergeSettings)settings, doc);
            }
        }

        public void MergePdf(MergeSettings settings, WorkflowDocument doc)
        {
            // The merge follows the order of the media list, and the extension check ignores case,
            // so ".PDF" counts too.
            var pdfs = doc.Media.Where(p => Path.GetExtension(p.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pdfs.Count < 2)
            {
                return;
            }
            var first = pdfs[0].FileName;
            var merged = new Medium(Path.Combine(Path.GetDirectoryName(first), Path.GetFileNameWithoutExtension(first) + "_merged.pdf"));
            var data = PdfMerger.Merge(pdfs.Select(p => p.FileName).ToArray());
            File.WriteAllBytes(merged.FileName, data);
            using (var pdf = PdfDocument.Open(data))
            {
                merged.PageCount = pdf.NumberOfPages;
            }
            // Inserting before removing keeps the index valid: media [a.pdf, b.txt, c.pdf] become
            // [a_merged.pdf, b.txt].
            doc.Media.Insert(doc.Media.IndexOf(pdfs[0]), merged);
            pdfs.ForEach(p => doc.Media.Remove(p));
            progress?.Report(new ProgressMessage($"{pdfs.Count} PDF files of {doc.OriginalFileName} merged into {Path.GetFileName(merged.FileName)}", processId, ProgressTypes.Debug));
        }
    }
}
