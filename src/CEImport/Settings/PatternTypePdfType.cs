/*
 * Counts the child documents of an import item whose original file name passes MatchString and
 * whose stored PDF passes a check chosen by PdfType, then compares that count with Count using
 * CompareLogic. IsMatch supplies the filter, and PerformPdfCheck opens the stored file through
 * PdfAnalyzer for each candidate child. Protected, Signed and Text each map to one analyzer call.
 * The three settings round-trip through XML as integers after the base class data.
 */
using CEActExtraction.Settings;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Linq;
using System.Threading;
using System.Xml;

namespace CEImport.Settings
{
    [Serializable]
    public class PatternTypePdfType : RulePatternTypeSimple
    {
        #region Public

        /// <summary>
        /// The PDF check is fixed by the constructor argument, and GreaterThan with the default
        /// Count of 0 makes a new rule match when at least one child passes both tests.
        /// </summary>
        public PatternTypePdfType(PatternTypePdfTypes pdfType)
        {
            PdfType = pdfType;
            CompareLogic = CompareLogic.GreaterThan;
        }

        public CompareLogic CompareLogic { get; set; }

        public int Count { get; set; }

        public PatternTypePdfTypes PdfType { get; set; }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            switch (CompareLogic)
            {
                // MatchString runs first, so PerformPdfCheck reads a stored file only for children
                // whose name already matches; each branch has its own lambda, so only the chosen
                // case does the work.
                case CompareLogic.GreaterThan: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() > Count;
                case CompareLogic.GreaterThanOrEqual: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() >= Count;
                case CompareLogic.LessThan: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() < Count;
                case CompareLogic.LessThanOrEqual: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() <= Count;
                case CompareLogic.Equal: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() == Count;
                case CompareLogic.NotEqual: return info.Children.Where(p => MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict) && PerformPdfCheck(p)).Count() != Count;
            }
            // An unknown CompareLogic value, for example an out-of-range integer loaded from XML,
            // raises an exception instead of returning false.
            throw new Exception("Invalid CompareLogic: " + CompareLogic.ToString());
        }

        /// <summary>
        /// Works on the copy at StoredFullName, not on OriginalFileName, which is only used for the
        /// name pattern; Text maps to the analyzer's IsPdfImageAndText call.
        /// </summary>
        private bool PerformPdfCheck(WorkflowDocument doc)
        {
            switch (PdfType) 
            {
                case PatternTypePdfTypes.Protected: return CEActFileConverter.PdfAnalyzer.IsPdfEncrypted(doc.StoredFullName);
                case PatternTypePdfTypes.Signed: return CEActFileConverter.PdfAnalyzer.IsPdfSigned(doc.StoredFullName);
                case PatternTypePdfTypes.Text: return CEActFileConverter.PdfAnalyzer.IsPdfImageAndText(doc.StoredFullName);
            }
            // Thrown only when a child reaches this check, so an invalid PdfType goes unnoticed
            // while no child name matches the pattern.
            throw new Exception("Invalid PatternTypePdfType: " + PdfType.ToString());
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);
            XmlElement xe;

            xe = xml.CreateElement("CompareLogic"); xe.InnerText = ((int)CompareLogic).ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("Count"); xe.InnerText = Count.ToString();
            xeMain.AppendChild(xe);

            // PdfType, like CompareLogic, is stored as its integer value, so changing the order of
            // enum members changes what saved rules mean.
            xe = xml.CreateElement("PdfType"); xe.InnerText = ((int)PdfType).ToString();
            xeMain.AppendChild(xe);

            return xeMain;
        }

        public override CEActExtraction.Settings.PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            CompareLogic = (CompareLogic)CECommon.SettingsLoader.LoadInteger(xnMain, "CompareLogic", optional);
            Count = CECommon.SettingsLoader.LoadInteger(xnMain, "Count", optional);
            PdfType = (PatternTypePdfTypes)CECommon.SettingsLoader.LoadInteger(xnMain, "PdfType", optional);

            return this;
        }
        #endregion
    }
}
