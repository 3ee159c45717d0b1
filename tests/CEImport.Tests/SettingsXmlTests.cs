/*
 * Saves two settings objects to XML and loads them back. The XML trigger is loaded once in full
 * and then again without its IncludeAllInFolder node. The script activity condition is saved
 * without any script object, and the test checks that it still loads as a script condition with no
 * script.
 */
using System.Xml;
using CECommon;
using CEImport.Settings;
using CEImport.Triggers;
using Xunit;

namespace CEImport.Tests
{
    public class SettingsXmlTests
    {
        [Fact]
        public void XmlTriggerSavesAndLoadsBackAndMissingOptionalNodesTakeDefaults()
        {
            var xml = new XmlDocument();
            var trigger = new TriggerFileXml { FilePath = "in", DestPath = "out", XslFileName = "map.xsl", TriggerFilePattern = @"\.xml$", IncludeAllInFolder = true };
            XmlElement saved = trigger.SaveToXml(xml);

            var loaded = (TriggerFileXml)new TriggerFileXml().LoadFromXml(saved, false);
            Assert.Equal("in", loaded.FilePath);
            Assert.Equal("map.xsl", loaded.XslFileName);
            Assert.Equal(@"\.xml$", loaded.TriggerFilePattern);
            Assert.True(loaded.IncludeAllInFolder);
            // IncludeTriggerFile was never set, so its default false must survive the round trip.
            Assert.False(loaded.IncludeTriggerFile);
            Assert.Equal(trigger.XPathErrorAttribute, loaded.XPathErrorAttribute);

            // With its node removed, the lenient load (second argument true) gives
            // IncludeAllInFolder its default false, while the strict load throws.
            saved.RemoveChild(saved["IncludeAllInFolder"]);
            Assert.False(((TriggerFileXml)new TriggerFileXml().LoadFromXml(saved, true)).IncludeAllInFolder);
            Assert.ThrowsAny<Exception>(() => new TriggerFileXml().LoadFromXml(saved, false));
        }

        [Fact]
        public void ScriptConditionWithoutItsScriptObjectSavesLoadsAndUsesNoScript()
        {
            var condition = new ActivityConditionSettings { ActivityConditionTypeString = "Script" };
            XmlElement saved = condition.SaveToXml(new XmlDocument());

            var loaded = (ActivityConditionSettings)new ActivityConditionSettings().LoadFromXml(saved, false);
            Assert.Equal(ActivityConditionTypes.Script, loaded.ActivityConditionType);
            // With no script object, the count is 0 and ReplaceScript must return without
            // throwing.
            Assert.Equal(0, loaded.HasScriptCnt("SampleActivityCondition"));
            loaded.ReplaceScript("SampleActivityCondition", "Other");
        }
    }
}
