// Part of the CEActExtraction stand-in assembly (stubs/): the rule pattern types are complete; only the extraction engines behind locator patterns are missing.
using System.Xml;
using CEActScripting;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScriptObjects;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    /// <summary>
    /// Stand-in: a locator pattern runs a locator of the extraction engines on the import, which
    /// cannot be had on this machine, so testing it fails.
    /// </summary>
    [Serializable]
    public class PatternTypeLocator : PatternTypeSimple
    {
        public Guid LocatorId { get; set; }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, CECommon.Structures.ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            throw new NotSupportedException("Locator patterns need the extraction engines, which are not available on this machine");
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xe = base.SaveToXml(xml);
            var xn = xml.CreateElement("LocatorId");
            xn.InnerText = LocatorId.ToString();
            xe.AppendChild(xn);
            return xe;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            return this;
        }
    }

    /// <summary>
    /// Matches when the project's RulePatternScriptBase class named ScriptClass says so.
    /// </summary>
    [Serializable]
    public class PatternTypeScript : PatternTypeSimple
    {
        public const string FolderName = "RulePatterns";

        public string ScriptClass { get; set; }
        public string StoredScript { get; set; }

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, CECommon.Structures.ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            var script = ScriptTypes.Create<RulePatternScriptBase>(projectId, ScriptClass, progress, 0, ct);
            return script.IsMatch(new SCIImportInfo(info));
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xe = base.SaveToXml(xml);
            var xn = xml.CreateElement("ScriptClass");
            xn.InnerText = ScriptClass;
            xe.AppendChild(xn);
            return xe;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
            return this;
        }

        public void StoreItems()
        {
            StoredScript = CEScripting.Scripting.DocumentLoadAndGetText(ScriptClass, FolderName);
        }

        public void UnStoreItems()
        {
            StoredScript = null;
        }

        /// <summary>The same paste handling as the activity condition scripts.</summary>
        public void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.AddOnly:
                    CEScripting.Scripting.AddDocument(FolderName, ScriptClass, StoredScript);
                    break;
                case RulePasteLogic.AddAndRename:
                    ScriptClass = CEScripting.Scripting.AddDocument(FolderName, ScriptClass, StoredScript, autoRename: true);
                    break;
                case RulePasteLogic.Overwrite:
                    CEScripting.Scripting.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }
    }
}
