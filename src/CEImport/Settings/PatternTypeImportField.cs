/*
 * Matches an import item by one named import field: it looks the field up by FieldName, ignoring
 * case, and passes that field's value to MatchString. If the item has no fields, or none has that
 * name, IsMatch gives false. FieldName is the only setting stored in XML next to the base class
 * data.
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
    public class PatternTypeImportField : RulePatternTypeSimple
    {
        #region Public

        public PatternTypeImportField() {}

        public string FieldName { get; set; }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            if (info.ImportFields != null)
            {
                // Only the first field whose name equals FieldName, ignoring case under the
                // invariant culture, is tested, so later fields with the same name never affect
                // the result.
                ImportField iField = info.ImportFields.FirstOrDefault(p => p.Name.Equals(FieldName, StringComparison.InvariantCultureIgnoreCase));
                if (iField != null)
                    return MatchString(iField.Value, matchObjectType, matchComparator, matchObject, dict);
            }
            // A missing field list or an absent field counts as a non-match instead of matching
            // against an empty value.
            return false;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);
            XmlElement xe;

            // FieldName is stored as plain inner text under the same element name that LoadFromXml
            // reads.
            xe = xml.CreateElement("FieldName"); xe.InnerText = FieldName;
            xeMain.AppendChild(xe);

            return xeMain;
        }

        public override CEActExtraction.Settings.PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            FieldName = CECommon.SettingsLoader.LoadString(xnMain, "FieldName", optional);

            return this;
        }
        #endregion
    }
}
