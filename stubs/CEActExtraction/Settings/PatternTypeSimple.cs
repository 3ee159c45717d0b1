// Part of the CEActExtraction stand-in assembly (stubs/): the rule pattern types are complete; only the extraction engines behind locator patterns are missing.
using System.Text.RegularExpressions;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// What a rule pattern tests (a mail field, a file name, an attachment count, ...). The derived
    /// types pick the text to test; MatchString compares it with the pattern's match object.
    /// </summary>
    [Serializable]
    public abstract class PatternTypeSimple
    {
        public abstract bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, CECommon.Structures.ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false);

        /// <summary>
        /// Compares case-insensitively. A Regex match object is a pattern (Contains: found anywhere,
        /// Equal: the whole value), a Dictionary match tests the value against each entry of dict.
        /// A missing value counts as "".
        /// </summary>
        protected bool MatchString(string value, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, CECommon.Structures.ExtractionTypes.Dictionary dict)
        {
            value ??= "";
            bool negate = matchComparator == MatchComparators.NotEqual || matchComparator == MatchComparators.NotContains;
            IEnumerable<string> objects = matchObjectType == MatchObjectTypes.Dictionary ? dict?.Entries ?? new List<string>() : new[] { matchObject ?? "" };
            bool found = objects.Any(o => Compare(value, o, matchObjectType == MatchObjectTypes.Regex, matchComparator));
            return negate ? !found : found;
        }

        static bool Compare(string value, string matchObject, bool isRegex, MatchComparators comparator)
        {
            if (isRegex)
            {
                string pattern = comparator switch
                {
                    MatchComparators.Equal or MatchComparators.NotEqual => "^(?:" + matchObject + ")$",
                    MatchComparators.StartsWith => "^(?:" + matchObject + ")",
                    MatchComparators.EndsWith => "(?:" + matchObject + ")$",
                    _ => matchObject
                };
                return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            return comparator switch
            {
                MatchComparators.Equal or MatchComparators.NotEqual => value.Equals(matchObject, StringComparison.OrdinalIgnoreCase),
                MatchComparators.StartsWith => value.StartsWith(matchObject, StringComparison.OrdinalIgnoreCase),
                MatchComparators.EndsWith => value.EndsWith(matchObject, StringComparison.OrdinalIgnoreCase),
                _ => value.Contains(matchObject, StringComparison.OrdinalIgnoreCase)
            };
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement("PatternTypeObject");
        }

        public virtual PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }
    }
}
