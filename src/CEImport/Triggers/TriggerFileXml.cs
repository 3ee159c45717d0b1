/*
 * A trigger for XML files that adds several settings to the base trigger: an XSL file name, XPath
 * expressions for an error attribute and a process id attribute, a trigger file pattern and two
 * inclusion flags. The constructor sets defaults. SaveToXml extends the base Trigger element with
 * one child per added property. LoadFromXml loads the base paths first, then reads each added
 * property back through SettingsLoader.
 */
using System;
using System.Xml;
using CECommon;
using CECommon.Interfaces;

namespace CEImport.Triggers
{
    [Serializable]
    public class TriggerFileXml : TriggerBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TriggerFileXml()
        {
            // These defaults hold only for a new trigger, because LoadFromXml overwrites each of
            // them with whatever the settings loader returns. XslFileName starts as null and both
            // flags start as false.
            TriggerFilePattern = ".*";
            XPathErrorAttribute = "OctoboxImport/@Error"; //error should be used to report any whole import errors
            XPathProcessIdAttribute = "OctoboxImport/@ProcessId";
        }

        public string TriggerFilePattern { get; set; }

        public string XslFileName { get; set; }



        public string XPathErrorAttribute { get; set; } //xpath of attribute containing error string

        public string XPathProcessIdAttribute { get; set; } //xpath of attribute containing process id (non mandatory)

        public bool IncludeAllInFolder { get; set; }

        public bool IncludeTriggerFile { get; set; }

        /// <summary>
        /// Save configuration info to the XML doc.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            //we save the design time variables
            XmlElement xe = base.SaveToXml(xml);

            XmlElement xeleaf = xml.CreateElement("XslFileName");
            xeleaf.InnerText = XslFileName;
            xe.AppendChild(xeleaf);

            xeleaf = xml.CreateElement("XPathErrorAttribute");
            xeleaf.InnerText = XPathErrorAttribute;
            xe.AppendChild(xeleaf);

            xeleaf = xml.CreateElement("XPathProcessIdAttribute");
            xeleaf.InnerText = XPathProcessIdAttribute;
            xe.AppendChild(xeleaf);

            xeleaf = xml.CreateElement("TriggerFilePattern");
            xeleaf.InnerText = TriggerFilePattern;
            xe.AppendChild(xeleaf);

            // Both flags are written with bool.ToString, giving "True" or "False".
            xeleaf = xml.CreateElement("IncludeAllInFolder");
            xeleaf.InnerText = IncludeAllInFolder.ToString();
            xe.AppendChild(xeleaf);

            xeleaf = xml.CreateElement("IncludeTriggerFile");
            xeleaf.InnerText = IncludeTriggerFile.ToString();
            xe.AppendChild(xeleaf);

            return xe;
        }

        /// <summary>
        /// Load the data from the xml
        /// </summary>
        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Each property is read from the child element of the same name that SaveToXml writes.
            XslFileName = SettingsLoader.LoadString(xnMain, "XslFileName", optional);
            XPathErrorAttribute = SettingsLoader.LoadString(xnMain, "XPathErrorAttribute", optional);
            XPathProcessIdAttribute = SettingsLoader.LoadString(xnMain, "XPathProcessIdAttribute", optional);
            TriggerFilePattern = SettingsLoader.LoadString(xnMain, "TriggerFilePattern", optional);
            IncludeAllInFolder = SettingsLoader.LoadBoolean(xnMain, "IncludeAllInFolder", optional);
            IncludeTriggerFile = SettingsLoader.LoadBoolean(xnMain, "IncludeTriggerFile", optional);

            return this;
        }
    }

}
