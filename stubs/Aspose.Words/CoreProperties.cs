// Stand-in for the built-in document properties of the Aspose Words/Cells/Slides libraries: the core properties of an OOXML package.
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Aspose
{
    /// <summary>
    /// The core properties (docProps/core.xml) of a .docx, .xlsx or .pptx file. A file that is no
    /// zip package throws; a missing date is DateTime.MinValue.
    /// </summary>
    public class CoreProperties
    {
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";
        private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";

        public string Author { get; set; }
        public string Title { get; set; }
        public string LastSavedBy { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime LastSavedTime { get; set; }

        public static CoreProperties Read(string fileName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                // The package relationships name the core properties part; docProps/core.xml is the usual place.
                string partName = "docProps/core.xml";
                ZipArchiveEntry rels = zip.GetEntry("_rels/.rels");
                if (rels != null)
                {
                    using (Stream s = rels.Open())
                    {
                        XElement rel = XDocument.Load(s).Root.Elements().FirstOrDefault(e => ((string)e.Attribute("Type"))?.EndsWith("/core-properties") == true);
                        if (rel != null)
                            partName = ((string)rel.Attribute("Target")).TrimStart('/');
                    }
                }
                var props = new CoreProperties();
                ZipArchiveEntry core = zip.GetEntry(partName);
                if (core == null)
                    return props;
                using (Stream s = core.Open())
                {
                    XElement root = XDocument.Load(s).Root;
                    props.Author = (string)root.Element(Dc + "creator");
                    props.Title = (string)root.Element(Dc + "title");
                    props.LastSavedBy = (string)root.Element(Cp + "lastModifiedBy");
                    props.CreatedTime = ParseDate((string)root.Element(DcTerms + "created"));
                    props.LastSavedTime = ParseDate((string)root.Element(DcTerms + "modified"));
                }
                return props;
            }
        }

        private static DateTime ParseDate(string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d) ? d : DateTime.MinValue;
        }
    }
}
