/*
 * Decides whether an import item matches a rule by counting its child attachments and comparing
 * that count with a stored threshold. IsMatch keeps the children whose attachment type equals
 * AttachmentType, or all children when AttachmentType is All. Include then keeps only the children
 * whose original file name passes MatchString, and Exclude keeps only those whose name fails it.
 * The resulting count is compared with Count using CompareLogic. SaveToXml and LoadFromXml store
 * the four settings as child elements after the base class's own data.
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
    public class PatternTypeAttCount : RulePatternTypeSimple
    {
        #region Public

        /// <summary>
        /// Picks which children are counted: Include counts children whose file name matches the
        /// pattern, and Exclude counts children of the chosen type whose file name does not match.
        /// </summary>
        public enum AttCountTypes
        {
            Include,
            Exclude
        }

        /// <summary>
        /// GreaterThan is the starting comparison, and Count starts at the int default of 0, so a
        /// new rule matches as soon as one child is counted.
        /// </summary>
        public PatternTypeAttCount(AttCountTypes attCountType)
        {
            AttCountType = attCountType;
            CompareLogic = CompareLogic.GreaterThan;
        }

        public CompareLogic CompareLogic { get; set; }

        /// <summary>
        /// Threshold on the right-hand side of the comparison, for example 2 with
        /// GreaterThanOrEqual requires two or more counted children.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// The value All turns off the type filter, so every child is counted whatever its own
        /// MailAttachmentType.
        /// </summary>
        public MailAttachmentTypes AttachmentType { get; set; }

        public AttCountTypes AttCountType { get; set; }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // Example: three children, AttachmentType All, and one file name passes MatchString;
            // Include counts 1 and Exclude counts 2, so with GreaterThan and Count 1 Include gives
            // false and Exclude gives true.
            switch (AttCountType)
            {
                case AttCountTypes.Include:
                    switch (CompareLogic)
                    {
                        // The type test comes before MatchString in the lambda, so children of
                        // another type skip name matching because of short-circuit evaluation.
                        case CompareLogic.GreaterThan: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() > Count;
                        case CompareLogic.GreaterThanOrEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() >= Count;
                        case CompareLogic.LessThan: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() < Count;
                        case CompareLogic.LessThanOrEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() <= Count;
                        case CompareLogic.Equal: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() == Count;
                        case CompareLogic.NotEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() != Count;
                    }
                    break;
                case AttCountTypes.Exclude:
                    switch (CompareLogic)
                    {
                        // Same type filter as the Include branch, but the name test is negated, so
                        // a child is counted only when it has the chosen type and its name fails
                        // the pattern.
                        case CompareLogic.GreaterThan: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() > Count;
                        case CompareLogic.GreaterThanOrEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() >= Count;
                        case CompareLogic.LessThan: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() < Count;
                        case CompareLogic.LessThanOrEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() <= Count;
                        case CompareLogic.Equal: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() == Count;
                        case CompareLogic.NotEqual: return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) && !MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict)).Count() != Count;
                    }
                    break;
                // Reached only when AttCountType holds a value that is neither Include nor
                // Exclude, for example an out-of-range integer read from XML.
                default: throw new Exception("Invalid AttCountType: " + AttCountType.ToString());
            }
            // Reached when CompareLogic is none of the six handled values; unlike an unknown
            // AttCountType, this gives a non-match instead of an exception.
            return false;
        }

        /// <summary>
        /// Enums are written as their integer values, so reordering the members of CompareLogic,
        /// MailAttachmentTypes or AttCountTypes changes the meaning of settings that are already
        /// saved.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);
            XmlElement xe;

            xe = xml.CreateElement("CompareLogic"); xe.InnerText = ((int)CompareLogic).ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("Count"); xe.InnerText = Count.ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("AttachmentType"); xe.InnerText = ((int)AttachmentType).ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("AttCountType"); xe.InnerText = ((int)AttCountType).ToString();
            xeMain.AppendChild(xe);

            return xeMain;
        }

        /// <summary>
        /// The element names read here must stay the same as those written in SaveToXml, and the
        /// optional flag is passed to each load; the method returns this instance.
        /// </summary>
        public override CEActExtraction.Settings.PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            CompareLogic = (CompareLogic)CECommon.SettingsLoader.LoadInteger(xnMain, "CompareLogic", optional);
            Count = CECommon.SettingsLoader.LoadInteger(xnMain, "Count", optional);
            AttachmentType = (MailAttachmentTypes)CECommon.SettingsLoader.LoadInteger(xnMain, "AttachmentType", optional);
            AttCountType = (AttCountTypes)CECommon.SettingsLoader.LoadInteger(xnMain, "AttCountType", optional);

            return this;
        }
        #endregion
    }
}
