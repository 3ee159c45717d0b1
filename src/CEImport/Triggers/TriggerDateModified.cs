/*
 * A trigger that adds a minimum number of seconds since last modification to the base settings,
 * saved as a MinSecondsLastModified child of the base Trigger element.
 */
using System;
using System.Xml;
using CECommon;
using CECommon.Interfaces;

namespace CEImport.Triggers
{
    [Serializable]
    public class TriggerDateModified : TriggerBase
    {
        public TriggerDateModified()
        {
            // The 60-second default applies only until LoadFromXml overwrites it with the loaded
            // value.
            MinSecondsLastModified = 60;
        }

        public int MinSecondsLastModified { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = base.SaveToXml(xml);
            XmlElement xeleaf = xml.CreateElement("MinSecondsLastModified");
            xeleaf.InnerText = MinSecondsLastModified.ToString();
            xe.AppendChild(xeleaf);

            return xe;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            MinSecondsLastModified = SettingsLoader.LoadInteger(xnMain, "MinSecondsLastModified", optional);
            return this;
        }


    }
}
