/*
 * Turns JPEG, PNG and plain-text media of the executable documents into PDF files next to the
 * originals and repoints each medium to the new file. The type is judged from the file's bytes,
 * not its extension, by IdentifyFileType, which PdfAnalyzer also uses. TextPdf and Wrap lay text
 * out as ASCII lines on A4 pages; ConvertHtmlBody feeds them a mail body turned into text by
 * HtmlToText, and ImagePdf scales one image onto a page.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email;
using CEActFileConverter.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace CEActFileConverter
{
    /// <summary>
    /// Converts the files of a batch's documents into PDF. Here images (JPEG, PNG) and text files
    /// are converted; PDF files stay, and other formats, which need the document libraries, are
    /// reported and passed on as they are.
    /// </summary>
    public class FileConverter : ActivityBase
    {
        public FileConverter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            foreach (var medium in docProcess.CurrentExportDocuments.Where(p => p.CanExecuteDocument).SelectMany(p => p.Media))
            {
                ct.ThrowIfCancellationRequested();
                // Judged by content, so a PNG saved as "scan.txt" is still converted as an image.
                var type = IdentifyFileType(medium.FileName);
                byte[] pdf = type switch
                {
                    ".jpg" or ".png" => ImagePdf(File.ReadAllBytes(medium.FileName), type == ".jpg"),
                    ".txt" => TextPdf(Path.GetFileName(medium.FileName), File.ReadAllLines(medium.FileName)),
                    _ => null
                };
                if (pdf != null)
                {
                    // The extension is appended, not replaced: "a.png" becomes "a.png.pdf", and
                    // the source file stays on disk.
                    medium.FileName += ".pdf";
                    File.WriteAllBytes(medium.FileName, pdf);
                    // The page count is read back from the built bytes, so it matches the file
                    // just written.
                    using var converted = UglyToad.PdfPig.PdfDocument.Open(pdf);
                    medium.PageCount = converted.NumberOfPages;
                }
                else if (type != ".pdf")
                {
                    progress?.Report(new ProgressMessage($"{Path.GetFileName(medium.FileName)} ({type}) cannot be converted on this machine and is passed on as it is", processId, ProgressTypes.Warning));
                }
            }
        }

        /// <summary>The extension (".pdf", ".docx", ...) that the content of the file shows; ".bin" when it shows none.</summary>
        public string IdentifyUnknownFileType(string fileName)
        {
            return IdentifyFileType(fileName);
        }

        /// <summary>
        /// Writes the message's body (HTML as its text) as a PDF, with From, To, Sent and Subject
        /// above it when bodyWithHeader is set, and returns the path of the PDF.
        /// </summary>
        public string ConvertHtmlBody(MailMessage msg, string bodyFileName, ConvertSettings settings, bool bodyWithHeader)
        {
            var lines = new List<string>();
            if (bodyWithHeader)
            {
                lines.AddRange(new[] { "From: " + msg.From, "To: " + string.Join("; ", msg.To), "Sent: " + msg.Date, "Subject: " + msg.Subject, "" });
            }
            // Body lines are split on '\n' only; a leftover '\r' is a control character, which
            // Wrap turns into a trailing space and then trims.
            lines.AddRange((string.IsNullOrEmpty(msg.HtmlBody) ? msg.Body ?? "" : HtmlToText(msg.HtmlBody)).Split('\n'));
            var file = Path.ChangeExtension(bodyFileName, ".pdf");
            File.WriteAllBytes(file, TextPdf(msg.Subject ?? "", lines));
            return file;
        }

        static readonly (string Signature, string Extension)[] Signatures =
        {
            ("\xFF\xD8\xFF", ".jpg"), ("\x89PNG", ".png"), ("GIF8", ".gif"), ("II*\0", ".tif"), ("MM\0*", ".tif"), ("BM", ".bmp"),
            ("{\\rtf", ".rtf"), ("Rar!", ".rar"), ("7z\xBC\xAF", ".7z"), ("\x1F\x8B", ".gz"), ("PK\x03\x04", ".zip"),
            ("\xD0\xCF\x11\xE0\xA1\xB1\x1A\xE1", ".ole")
        };

        static readonly (string Marker, string Extension)[] ContainerMarkers =
        {
            ("word/", ".docx"), ("xl/", ".xlsx"), ("ppt/", ".pptx"), ("opendocument.text", ".odt"), ("opendocument.spreadsheet", ".ods"),
            ("_\0_\0s\0u\0b\0s\0t\0g\01\0.\00\0_\0", ".msg"), ("W\0o\0r\0d\0D\0o\0c\0u\0m\0e\0n\0t\0", ".doc"), ("W\0o\0r\0k\0b\0o\0o\0k\0", ".xls"),
            ("P\0o\0w\0e\0r\0P\0o\0i\0n\0t\0", ".ppt")
        };

        /// <summary>
        /// Tells the type from the first 64 KB: magic numbers first (a zip or OLE container by the
        /// names of its parts), then text (XML, HTML, a mail's headers or plain text).
        /// </summary>
        internal static string IdentifyFileType(string fileName)
        {
            var buffer = new byte[65536];
            int length;
            using (var stream = File.OpenRead(fileName))
            {
                // With throwOnEndOfStream false, a file shorter than 64 KB just yields fewer
                // bytes. An empty file gives length 0 and ends as ".txt".
                length = stream.ReadAtLeast(buffer, buffer.Length, false);
            }
            // Latin1 maps each byte to exactly one char, so string offsets equal byte offsets and
            // the signatures compare byte for byte.
            var head = Encoding.Latin1.GetString(buffer, 0, length);
            // "%PDF-" is accepted anywhere in the first 1024 bytes, so a PDF with leading bytes
            // still counts as one.
            if (head.IndexOf("%PDF-", 0, Math.Min(head.Length, 1024), StringComparison.Ordinal) >= 0)
            {
                return ".pdf";
            }
            // Signatures must sit at the very start; FirstOrDefault on the tuples gives a null
            // Extension when none matches.
            var type = Signatures.FirstOrDefault(p => head.StartsWith(p.Signature, StringComparison.Ordinal)).Extension;
            if (type == ".zip" || type == ".ole")
            {
                // A container is named by the first marker found anywhere in the head. An
                // unrecognised zip stays ".zip", while an unrecognised OLE file becomes ".bin".
                return ContainerMarkers.FirstOrDefault(p => head.Contains(p.Marker, StringComparison.Ordinal)).Extension ?? (type == ".zip" ? ".zip" : ".bin");
            }
            if (type != null)
            {
                return type;
            }
            // A NUL byte after no known signature means binary data of an unknown kind.
            if (head.Contains('\0'))
            {
                return ".bin";
            }
            // The head is decoded again as UTF-8, and a BOM and leading whitespace are dropped so
            // the start-anchored tests see the first real character.
            var text = Encoding.UTF8.GetString(buffer, 0, length).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // HTML is tested before XML, so an XHTML file that opens with "<?xml" but has a <body>
            // tag is ".html".
            if (Regex.IsMatch(text, @"^(<!DOCTYPE\s+html|<html)|<body\b", RegexOptions.IgnoreCase))
            {
                return ".html";
            }
            if (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                return ".xml";
            }
            // Both tests must pass, and a line starting "From:" passes both by itself. So text
            // holding the line "From: someone" is taken as ".eml".
            return Regex.IsMatch(text, @"^(Received|Return-Path|From|Message-ID|MIME-Version|Subject|Date):", RegexOptions.IgnoreCase | RegexOptions.Multiline) && Regex.IsMatch(text, @"^From:", RegexOptions.IgnoreCase | RegexOptions.Multiline) ? ".eml" : ".txt";
        }

        static string HtmlToText(string html)
        {
            // Script, style and head blocks are removed with their content, so none of their text
            // reaches the PDF.
            html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // Whitespace is collapsed before breaks are inserted; in the other order the inserted
            // newlines would be collapsed too. Source line breaks therefore count for nothing,
            // only <br> and closing block tags.
            html = Regex.Replace(Regex.Replace(html, @"\s+", " "), @"<br\b[^>]*>|</(p|div|tr|li|h\d)>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
        }

        /// <summary>Lines of text in Helvetica on A4 pages, wrapped at 90 characters; the font takes ASCII only.</summary>
        static byte[] TextPdf(string title, IEnumerable<string> lines)
        {
            var builder = new PdfDocumentBuilder();
            builder.DocumentInformation.Title = title;
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            PdfPageBuilder page = null;
            double y = 0;
            foreach (var line in lines.SelectMany(Wrap))
            {
                // A new page starts on the first line and whenever y drops under 50. With lines
                // from Top-60 down in 14-point steps, an A4 page of about 842 points holds 53
                // lines.
                if (page == null || y < 50)
                {
                    page = builder.AddPage(PageSize.A4);
                    y = page.PageSize.Top - 60;
                }
                page.AddText(line, 10, new PdfPoint(50, y), font);
                y -= 14;
            }
            // With no lines at all, one blank page is still added so the result is a valid PDF.
            if (page == null)
            {
                builder.AddPage(PageSize.A4);
            }
            return builder.Build();
        }

        static IEnumerable<string> Wrap(string line)
        {
            // Accents are split off by FormD and dropped ("é" becomes "e"). Control characters
            // become spaces, and anything past '~' becomes '?', because the standard font takes
            // ASCII only.
            line = new string(line.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .Select(c => c < ' ' ? ' ' : c <= '~' ? c : '?').ToArray()).TrimEnd();
            do
            {
                // The cut is at the last space at or before index 90; with none, the line is cut
                // hard at 90. Example: 100 characters with a space at 85 give 85 characters, then
                // the trimmed 14. An empty line yields one empty string, keeping blank lines.
                int cut = line.Length <= 90 ? line.Length : line.LastIndexOf(' ', 90) is var space && space > 0 ? space : 90;
                yield return line.Substring(0, cut);
                line = line.Substring(cut).TrimStart();
            }
            while (line.Length > 0);
        }

        /// <summary>The image on an A4 page, as large as the margins allow.</summary>
        static byte[] ImagePdf(byte[] image, bool isJpeg)
        {
            // A throwaway page places the image in a 1×1 rectangle only to learn its size.
            var probe = new PdfDocumentBuilder().AddPage(PageSize.A4);
            var size = isJpeg ? probe.AddJpeg(image, new PdfRectangle(0, 0, 1, 1)) : probe.AddPng(image, new PdfRectangle(0, 0, 1, 1));
            var builder = new PdfDocumentBuilder();
            var page = builder.AddPage(PageSize.A4);
            // Fits inside 36-point margins on each side. A 1000×500 image on 595×842 gives
            // min(523/1000, 770/500) = 0.523, so 523×261.5; small images are enlarged.
            double scale = Math.Min((page.PageSize.Width - 72) / size.Width, (page.PageSize.Height - 72) / size.Height);
            // The rectangle is anchored at the top-left margin, so spare height stays below the
            // image.
            var area = new PdfRectangle(36, page.PageSize.Top - 36 - size.Height * scale, 36 + size.Width * scale, page.PageSize.Top - 36);
            if (isJpeg)
            {
                page.AddJpeg(image, area);
            }
            else
            {
                page.AddPng(image, area);
            }
            return builder.Build();
        }
    }
}
