/*
 * Decides whether an import item's date falls in the half-open range from DateAfter, inclusive, to
 * DateBefore, exclusive. Mail, mail commands and scan blobs are judged by DateReceived. Other
 * items use the document's own created and last-saved properties, which are read once with Aspose
 * for Word, Excel, PowerPoint and PDF files and cached on the ImportInfo. When no created property
 * is available, the file's DateCreated and DateModified are used instead. Both range bounds are
 * saved to XML as text and read back from it.
 */
using CEActExtraction.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace CEImport.Settings
{
    [Serializable]
    public class PatternTypePeriod : RulePatternTypeSimple
    {
        #region Public
        /// <summary>
        /// Line breaks in author, title and last-saved-by values are replaced with this single
        /// space, so the cached values stay on one line.
        /// </summary>
        const string LineEndingReplacement = " ";
        public PatternTypePeriod() {}

        /// <summary>
        /// Exclusive upper bound: with a DateBefore of midnight at the start of a day, dates from
        /// that midnight onward fail.
        /// </summary>
        public DateTime DateBefore { get; set; }

        /// <summary>
        /// Inclusive lower bound: a date exactly equal to DateAfter passes.
        /// </summary>
        public DateTime DateAfter { get; set; }

        public override bool IsMatch(IImportInfo iinfo, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // IsMatch needs the concrete ImportInfo, because the cached document properties are
            // written back to it.
            ImportInfo info = iinfo as ImportInfo;
            if (info.ObjectType == ImportObjectTypes.Mail || info.ObjectType == ImportObjectTypes.MailCommand || info.ObjectType == ImportObjectTypes.ScanBlob)
                return info.DateReceived < DateBefore && info.DateReceived >= DateAfter;
            else
            {
                // A created date that is already set means the properties were read before, so the
                // file is opened only on the first call for that item.
                if (info.PropDateCreated == null)
                {
                    try
                    {
                        // Extensions outside these eight cases leave PropDateCreated null, so the
                        // file system dates below decide the result.
                        switch (Path.GetExtension(info.FileName).ToLowerInvariant())
                        {
                            case ".doc":
                            case ".docx":
                                Aspose.Words.Document doc = new Aspose.Words.Document(info.FileNameFull);
                                // Each property has its own empty catch, so one unreadable
                                // property does not stop the others from being read.
                                try { info.PropDateCreated = doc.BuiltInDocumentProperties.CreatedTime; } catch { }
                                try { info.PropLastSavedBy = doc.BuiltInDocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropDateLastSaved = doc.BuiltInDocumentProperties.LastSavedTime; } catch { }
                                try { info.PropAuthor = doc.BuiltInDocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropTitle = doc.BuiltInDocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                break;
                            case ".xls":
                            case ".xlsx":
                                using (var excel = new Aspose.Cells.Workbook(info.FileNameFull))
                                {
                                    try { info.PropDateCreated = excel.BuiltInDocumentProperties.CreatedTime; } catch { }
                                    try { info.PropDateLastSaved = excel.BuiltInDocumentProperties.LastSavedTime; } catch { }
                                    try { info.PropAuthor = excel.BuiltInDocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                    try { info.PropTitle = excel.BuiltInDocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                    try { info.PropLastSavedBy = excel.BuiltInDocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                }
                                break;
                            case ".ppt":
                            case ".pptx":
                                using (var pp = new Aspose.Slides.Presentation(info.FileNameFull))
                                {
                                    try { info.PropDateCreated = pp.DocumentProperties.CreatedTime; } catch { }
                                    try { info.PropDateLastSaved = pp.DocumentProperties.LastSavedTime; } catch { }
                                    try { info.PropAuthor = pp.DocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                    try { info.PropTitle = pp.DocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                    try { info.PropLastSavedBy = pp.DocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                }
                                break;
                            case ".pdf":
                                using (var pdf = new Aspose.Pdf.Document(info.FileNameFull))
                                {
                                    // PDF files provide no last-saved-by value, so PropLastSavedBy
                                    // stays as it was for them.
                                    try { info.PropDateCreated = pdf.Info.CreationDate; } catch { }
                                    try { info.PropDateLastSaved = pdf.Info.ModDate; } catch { }
                                    try { info.PropAuthor = pdf.Info.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                    try { info.PropTitle = pdf.Info.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                }
                                break;
                        }
                    }
                    catch(Exception ex)
                    {
                        // If the file cannot be opened or its extension cannot be read, the item
                        // counts as inside the period.
                        return true;
                    }
                }

                // A MinValue date counts as missing; setting it back to null also means a later
                // call opens the file again.
                if (info.PropDateCreated == DateTime.MinValue)
                    info.PropDateCreated = null;
                if (info.PropDateLastSaved == DateTime.MinValue)
                    info.PropDateLastSaved = null;
                if (info.PropDateCreated != null)
                {
                    // Example: DateAfter at the start of one year and DateBefore at the start of
                    // the next; a document created the year before but last saved inside that
                    // range still passes through the last-saved branch.
                    if (info.PropDateCreated < DateBefore && info.PropDateCreated >= DateAfter)
                        return true;
                    else if (info.PropDateLastSaved < DateBefore)
                    {
                        if (info.PropDateLastSaved >= DateAfter)
                            return true;
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                {
                    // The fallback accepts the item if either its file-system creation date or its
                    // modification date lies in the range.
                    if (info.DateCreated < DateBefore && info.DateCreated >= DateAfter)
                        return true;
                    else
                        return info.DateModified < DateBefore && info.DateModified >= DateAfter;
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);
            XmlElement xe;

            // Only whole seconds are written, so fractional seconds in DateBefore or DateAfter are
            // lost when the setting is saved and loaded.
            xe = xml.CreateElement("DateBefore"); xe.InnerText = DateBefore.ToString("yyyy-MM-ddTHH:mm:ss");
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("DateAfter"); xe.InnerText = DateAfter.ToString("yyyy-MM-ddTHH:mm:ss");
            xeMain.AppendChild(xe);

            return xeMain;
        }

        public override CEActExtraction.Settings.PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            DateBefore = CECommon.SettingsLoader.LoadDateTime(xnMain, "DateBefore", optional);
            DateAfter = CECommon.SettingsLoader.LoadDateTime(xnMain, "DateAfter", optional);

            return this;
        }
        #endregion
    }
}
