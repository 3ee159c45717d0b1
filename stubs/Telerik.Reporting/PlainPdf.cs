// Stand-in helper shared by the Telerik Reporting and file-converter stand-ins: writes lines of text as a plain PDF in Helvetica (PdfPig).
using System.Globalization;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace StandIn
{
    internal static class PlainPdf
    {
        private const int LineLength = 80;

        /// <summary>
        /// Output is text only, with lines wrapped at 80 characters and set 14 points apart on A4
        /// pages, without the layout, images or tables of a rendered Telerik report.
        /// </summary>
        public static byte[] Write(string title, IEnumerable<string> lines)
        {
            var builder = new PdfDocumentBuilder();
            builder.DocumentInformation.Title = title;
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            PdfPageBuilder page = null;
            double y = 0;
            foreach (string line in lines.SelectMany(l => l.Split('\n')).SelectMany(l => Wrap(Printable(l).Trim())))
            {
                if (page == null || y < 50)
                {
                    page = builder.AddPage(PageSize.A4);
                    y = page.PageSize.Top - 60;
                }
                page.AddText(line, 10, new PdfPoint(50, y), font);
                y -= 14;
            }
            if (page == null)
                builder.AddPage(PageSize.A4);
            return builder.Build();
        }

        // The built-in Helvetica is written with ASCII only: accents are dropped, control characters become spaces, others '?'.
        private static string Printable(string text)
        {
            return new string(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).Select(c => c < ' ' ? ' ' : c <= '~' ? c : '?').ToArray());
        }

        private static IEnumerable<string> Wrap(string line)
        {
            while (line.Length > LineLength)
            {
                int cut = line.LastIndexOf(' ', LineLength);
                if (cut <= 0)
                    cut = LineLength;
                yield return line.Substring(0, cut);
                line = line.Substring(cut).TrimStart();
            }
            yield return line;
        }
    }
}
