/*
 * Splits each PDF medium of a batch's runnable documents into one-page PDF files. With
 * IsSplitMediaOnly those files replace the original medium in place; otherwise the original stays
 * and each page becomes a child document under the document. Execute calls SeparatePages for every
 * medium with no newDocuments list.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace CEActSeparation
{
    /// <summary>
    /// Splits the PDF files of a batch's documents into one file per page, written next to the
    /// original as "name_p1.pdf", "name_p2.pdf", ... Other files are left as they are.
    /// </summary>
    public class Separator : ActivityBase
    {
        public Separator(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.CanExecuteDocument).ToList())
            {
                // Iterating a copy is needed because SeparatePages can replace entries of
                // doc.Media while the loop runs.
                foreach (var medium in doc.Media.ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    SeparatePages(doc, (SeparationSettings)settings, medium, null);
                }
            }
        }

        /// <summary>Splits medium of doc; the page documents made are also added to newDocuments when given.</summary>
        public void SeparatePages(WorkflowDocument doc, SeparationSettings settings, Medium medium, List<WorkflowDocument> newDocuments)
        {
            if (!Path.GetExtension(medium.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var pages = new List<Medium>();
            using (var pdf = PdfDocument.Open(medium.FileName))
            {
                // Page numbers start at 1, so a 3-page scan.pdf yields scan_p1.pdf to scan_p3.pdf.
                for (int i = 1; i <= pdf.NumberOfPages; i++)
                {
                    var builder = new PdfDocumentBuilder();
                    builder.AddPage(pdf, i);
                    var file = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_p" + i + ".pdf");
                    File.WriteAllBytes(file, builder.Build());
                    pages.Add(new Medium(file) { PageCount = 1 });
                }
            }
            if (settings.IsSplitMediaOnly)
            {
                // Removing and inserting at the same index keeps the order: [x.txt, scan.pdf]
                // become [x.txt, scan_p1.pdf, scan_p2.pdf, scan_p3.pdf]. A PDF with no pages is
                // removed and nothing takes its place.
                int index = doc.Media.IndexOf(medium);
                doc.Media.RemoveAt(index);
                doc.Media.InsertRange(index, pages);
            }
            else
            {
                foreach (var page in pages)
                {
                    // Each page document is named after its page file and takes the parent's
                    // OriginType.
                    var pageDoc = new WorkflowDocument(Path.GetFileName(page.FileName), page) { Parent = doc, OriginType = doc.OriginType };
                    doc.Children.Add(pageDoc);
                    newDocuments?.Add(pageDoc);
                }
            }
            progress?.Report(new ProgressMessage($"{Path.GetFileName(medium.FileName)} separated into {pages.Count} pages", processId, ProgressTypes.Debug));
        }
    }
}
