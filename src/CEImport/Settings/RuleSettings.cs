/*
 * A named rule that can be switched on or off and wraps one root pattern tree, which decides
 * whether an import item matches the rule. The application-specific constructor seeds that root
 * with And logic and one child with Self logic and match object ".*". Loading replaces the root
 * with a fresh RulePattern filled from the Pattern node. Saving writes the base profile data,
 * description, application, pattern and enabled flag. Migration, stored-item handling and id
 * lookup or replacement all forward to the root pattern, so Pattern must be set before they are
 * called.
 */
using CECommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Structures;
using CEActExtraction.Settings;
using CEActExtraction.Settings.Patterns.PatternTypes;

namespace CEImport.Settings
{
    [Serializable]
    public class RuleSettings : SettingsProfile, IMigrate, IRuleSettings
    {
        /// <summary>
        /// Gives a fresh Guid and a placeholder name but leaves Pattern null, so members that
        /// forward to Pattern need LoadFromXml to run first.
        /// </summary>
        public RuleSettings()
        {
            Id = Guid.NewGuid();
            Name = "<New Rule>";
        }

        /// <summary>
        /// Builds the default pattern tree but does not set Id or Name here.
        /// </summary>
        public RuleSettings(Applications app)
        {
            RuleApplication = app;
            Pattern = new RulePattern(RuleApplication);
            Pattern.MatchLogic = MatchLogic.And;
            Pattern.Patterns.Add(new RulePattern(RuleApplication) { MatchLogic = MatchLogic.Self, MatchObject = ".*" });    //Always root rule pattern.        
        }

        public Applications RuleApplication { get; set; }
        public bool Enabled { get; set; }
        public string Description { get; set; }
        public BasePattern Pattern { get; set; }

        /// <summary>
        /// Evaluation starts at the root pattern with the configuration id held in Global. The
        /// progress sink, cancellation token and document process are handed straight to the
        /// pattern.
        /// </summary>
        public bool MatchToRule(IImportInfo info, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, IDocumentProcess docProcess)
        {
            return Pattern.IsMatch(info, true, progress, ct, Global.LoadedConfigId, docProcess, false);
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named by the runtime type's full name, so a subclass saves under its
            // own name.
            var xn = xml.CreateElement(GetType().FullName);

            xn = SaveBaseToXml(xml, xn);

            var xn1 = xml.CreateElement("Description");
            xn1.InnerText = Description;
            xn.AppendChild(xn1);

            xn1 = xml.CreateElement("RuleApplication");
            xn1.InnerText = ((int)RuleApplication).ToString();
            xn.AppendChild(xn1);

            // Pattern must not be null here. LoadFromXml reads this element back from the child
            // node named Pattern.
            xn.AppendChild(Pattern.SaveToXml(xml));

            xn1 = xml.CreateElement("Enabled");
            xn1.InnerText = Enabled.ToString();
            xn.AppendChild(xn1);

            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);
            Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            // RuleApplication is read before the root pattern is created so the new root starts
            // with it. The root then reads its own application from its node.
            RuleApplication = (Applications)SettingsLoader.LoadInteger(xnMain, "RuleApplication", optional);

            Pattern = new RulePattern(RuleApplication);
            // If there is no Pattern child, SelectSingleNode returns null and that null is passed
            // to RulePattern.LoadFromXml.
            Pattern.LoadFromXml(xnMain.SelectSingleNode("Pattern"), optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            // A disabled rule reports no results, even when its pattern has problems.
            if (Enabled)
            {
                if (Pattern != null)
                {
                    results.AddRange(Pattern.Validate(null));
                }

                // Every result from the pattern tree is relabelled with this rule's type and name,
                // so the messages point at the rule rather than at an inner pattern.
                foreach (var vr in results)
                {
                    vr.ObjectTypeString = "Rule";
                }

                foreach (var vr in results)
                {
                    vr.ObjectName = Name;
                }
            }

            return results;
        }

        public override void Migrate(ConfigMigration migration)
        {
            // Base profile data is migrated before the pattern tree.
            base.Migrate(migration);
            Pattern.Migrate(migration);
        }

        public override void StoreItems()
        {
            Pattern.StoreItems();
        }

        public override void UnStoreItems()
        {
            Pattern.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            Pattern.UpdateFromStored(logic);
        }

        /// <summary>
        /// Gives the root pattern's answer, so whether nested patterns are searched depends on
        /// BasePattern.
        /// </summary>
        public override bool HasLocatorId(Guid id)
        {
            return Pattern.HasLocatorId(id);
        }

        public override bool HasDatabaseId(Guid id)
        {
            return Pattern.HasDatabaseId(id);
        }

        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            Pattern.ReplaceDatabaseId(oldId, newId);
        }

        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            Pattern.ReplaceLocatorId(oldId, newId);
        }
    }
}
