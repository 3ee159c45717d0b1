/*
 * A trigger whose XML form is an empty TriggerContentFlatFile element. Saving omits the base
 * paths, and loading reads nothing, so every property keeps its current value.
 */
using System;
using CECommon.Interfaces;
using System.Xml;
using CECommon;

namespace CEImport.Triggers
{
    [Serializable]
    public class TriggerFileText : TriggerBase
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement("TriggerContentFlatFile");
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }
    }
}
