using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Exceptions;

namespace CEActFileConverter
{
    /// <summary>Tests on a PDF file; a file that is no PDF passes none of them.</summary>
    public static class PdfAnalyzer
    {
        /// <summary>Protected: the file is encrypted, also when it opens without a password.</summary>
        public static bool IsPdfEncrypted(string fileName)
        {
            if (!IsPdf(fileName))
            {
                return false;
            }
            try
            {
                using var pdf = PdfDocument.Open(fileName);
                return pdf.IsEncrypted;
            }
            catch (PdfDocumentEncryptedException)
            {
                return true;
            }
        }

        /// <summary>Signed: a signature field of the form holds a signature.</summary>
        public static bool IsPdfSigned(string fileName)
        {
            if (!IsPdf(fileName))
            {
                return false;
            }
            using var pdf = PdfDocument.Open(fileName);
            return pdf.TryGetForm(out var form) && form.GetFields().OfType<AcroSignatureField>().Any(p => p.Dictionary.Data.ContainsKey("V"));
        }

        /// <summary>Image + text: a page holds both an image and text (a scan with a text layer).</summary>
        public static bool IsPdfImageAndText(string fileName)
        {
            if (!IsPdf(fileName))
            {
                return false;
            }
            using var pdf = PdfDocument.Open(fileName);
            return pdf.GetPages().Any(p => p.NumberOfImages > 0 && p.Letters.Count > 0);
        }

        static bool IsPdf(string fileName)
        {
            return FileConverter.IdentifyFileType(fileName) == ".pdf";
        }
    }
}
