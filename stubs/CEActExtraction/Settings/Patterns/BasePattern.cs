// Part of the CEActExtraction stand-in assembly (stubs/): the rule pattern types are complete; only the extraction engines behind locator patterns are missing.
using System.Text.RegularExpressions;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    /// <summary>Self tests the pattern's own type; And and Or combine the child patterns.</summary>
    public enum MatchLogic
    {
        Self,
        And,
        Or
    }

    /// <summary>
    /// A node of a rule's pattern tree. A Self node tests its PatternTypeObject with its match
    /// object; an And or Or node combines its children. The derived pattern builds the
    /// PatternTypeObject from its type and loads its children itself.
    /// </summary>
    [Serializable]
    public abstract class BasePattern : IPattern
    {
        public MatchLogic MatchLogic { get; set; }
        public string MatchObject { get; set; }
        public MatchObjectTypes MatchObjectType { get; set; }
        public MatchComparators MatchComparator { get; set; }

        /// <summary>The word list a Dictionary match object is tested against, and the database it came from.</summary>
        public CECommon.Structures.ExtractionTypes.Dictionary Dictionary { get; set; }
        public Guid DatabaseId { get; set; }

        public PatternTypeSimple PatternTypeObject { get; set; }
        public List<BasePattern> Patterns { get; } = new List<BasePattern>();
        public abstract string PatternTypeString { get; set; }

        /// <summary>
        /// And and Or without children, and a Self node without a type object, give bReturn.
        /// </summary>
        public bool IsMatch(IImportInfo info, bool bReturn, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions)
        {
            ct.ThrowIfCancellationRequested();
            switch (MatchLogic)
            {
                case MatchLogic.And:
                    return Patterns.Count == 0 ? bReturn : Patterns.All(p => p.IsMatch(info, bReturn, progress, ct, projectId, docProcess, ignorePageRestrictions));
                case MatchLogic.Or:
                    return Patterns.Count == 0 ? bReturn : Patterns.Any(p => p.IsMatch(info, bReturn, progress, ct, projectId, docProcess, ignorePageRestrictions));
                default:
                    return PatternTypeObject?.IsMatch(info, bReturn, PatternTypeString, MatchObjectType, MatchComparator, MatchObject, Dictionary, progress, ct, projectId, docProcess, ignorePageRestrictions) ?? bReturn;
            }
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var xe = xml.CreateElement("Pattern");
            Add(xml, xe, "MatchLogic", ((int)MatchLogic).ToString());
            Add(xml, xe, "MatchObject", MatchObject);
            Add(xml, xe, "MatchObjectType", ((int)MatchObjectType).ToString());
            Add(xml, xe, "MatchComparator", ((int)MatchComparator).ToString());
            Add(xml, xe, "DatabaseId", DatabaseId.ToString());
            if (Dictionary != null)
            {
                var xd = Add(xml, xe, "Dictionary", null);
                Dictionary.Entries.ForEach(p => Add(xml, xd, "Entry", p));
            }
            if (PatternTypeObject != null)
            {
                xe.AppendChild(PatternTypeObject.SaveToXml(xml));
            }
            var xp = Add(xml, xe, "Patterns", null);
            Patterns.ForEach(p => xp.AppendChild(p.SaveToXml(xml)));
            return xe;
        }

        static XmlElement Add(XmlDocument xml, XmlElement parent, string name, string text)
        {
            var xe = xml.CreateElement(name);
            if (text != null)
            {
                xe.InnerText = text;
            }
            parent.AppendChild(xe);
            return xe;
        }

        /// <summary>Reads this node's own values; the child patterns are left to the derived pattern.</summary>
        public virtual IPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            MatchLogic = (MatchLogic)SettingsLoader.LoadInteger(xnMain, "MatchLogic", optional);
            MatchObject = SettingsLoader.LoadString(xnMain, "MatchObject", optional);
            MatchObjectType = (MatchObjectTypes)SettingsLoader.LoadInteger(xnMain, "MatchObjectType", optional);
            MatchComparator = (MatchComparators)SettingsLoader.LoadInteger(xnMain, "MatchComparator", optional);
            DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", true);
            var xd = xnMain.SelectSingleNode("Dictionary");
            if (xd != null)
            {
                Dictionary = new CECommon.Structures.ExtractionTypes.Dictionary();
                Dictionary.Entries.AddRange(xd.SelectNodes("Entry").Cast<XmlNode>().Select(p => p.InnerText));
            }
            var xt = xnMain.SelectSingleNode("PatternTypeObject");
            if (xt != null)
            {
                PatternTypeObject?.LoadFromXml(xt, optional);
            }
            return this;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var results = new List<ValidateResult>();
            if (MatchLogic == MatchLogic.Self && MatchObjectType == MatchObjectTypes.Regex)
            {
                try
                {
                    Regex.Match("", MatchObject ?? "");
                }
                catch (ArgumentException e)
                {
                    results.Add(new ValidateResult("Invalid regular expression '" + MatchObject + "': " + e.Message, ValidateResult.Weights.Error));
                }
            }
            if (PatternTypeObject is PatternTypeScript script && string.IsNullOrWhiteSpace(script.ScriptClass))
            {
                results.Add(new ValidateResult("Rule pattern script class cannot be empty", ValidateResult.Weights.Error));
            }
            Patterns.ForEach(p => results.AddRange(p.Validate(parentIds)));
            return results;
        }

        public void Migrate(ConfigMigration migration)
        {
            Patterns.ForEach(p => p.Migrate(migration));
        }

        public void StoreItems()
        {
            (PatternTypeObject as PatternTypeScript)?.StoreItems();
            Patterns.ForEach(p => p.StoreItems());
        }

        public void UnStoreItems()
        {
            (PatternTypeObject as PatternTypeScript)?.UnStoreItems();
            Patterns.ForEach(p => p.UnStoreItems());
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
            (PatternTypeObject as PatternTypeScript)?.UpdateFromStored(logic);
            Patterns.ForEach(p => p.UpdateFromStored(logic));
        }

        public bool HasLocatorId(Guid id)
        {
            return (PatternTypeObject as PatternTypeLocator)?.LocatorId == id || Patterns.Any(p => p.HasLocatorId(id));
        }

        public void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            if (PatternTypeObject is PatternTypeLocator locator && locator.LocatorId == oldId)
            {
                locator.LocatorId = newId;
            }
            Patterns.ForEach(p => p.ReplaceLocatorId(oldId, newId));
        }

        public bool HasDatabaseId(Guid id)
        {
            return DatabaseId == id || Patterns.Any(p => p.HasDatabaseId(id));
        }

        public void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            if (DatabaseId == oldId)
            {
                DatabaseId = newId;
            }
            Patterns.ForEach(p => p.ReplaceDatabaseId(oldId, newId));
        }
    }
}
