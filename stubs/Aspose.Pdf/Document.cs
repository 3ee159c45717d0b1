// Stand-in for the Aspose.Pdf library: a PDF document of which only the document information is read, through PdfPig.
using UglyToad.PdfPig;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        private readonly PdfDocument pdf;

        public Document(string fileName)
        {
            pdf = PdfDocument.Open(fileName);
            var info = pdf.Information;
            // A missing or unreadable date is DateTime.MinValue.
            Info = new DocumentInfo
            {
                Author = info.Author,
                Title = info.Title,
                CreationDate = info.GetCreatedDateTimeOffset()?.UtcDateTime ?? DateTime.MinValue,
                ModDate = info.GetModifiedDateTimeOffset()?.UtcDateTime ?? DateTime.MinValue
            };
        }

        public DocumentInfo Info { get; }

        public void Dispose()
        {
            pdf.Dispose();
        }
    }

    public class DocumentInfo
    {
        public string Author { get; set; }
        public string Title { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModDate { get; set; }
    }
}
