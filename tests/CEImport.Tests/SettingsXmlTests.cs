using System.Xml;
using CECommon;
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
            Assert.False(loaded.IncludeTriggerFile);
            Assert.Equal(trigger.XPathErrorAttribute, loaded.XPathErrorAttribute);

            saved.RemoveChild(saved["IncludeAllInFolder"]);
            Assert.False(((TriggerFileXml)new TriggerFileXml().LoadFromXml(saved, true)).IncludeAllInFolder);
            Assert.ThrowsAny<Exception>(() => new TriggerFileXml().LoadFromXml(saved, false));
        }
    }
}
