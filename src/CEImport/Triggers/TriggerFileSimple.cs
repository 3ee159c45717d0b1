/*
 * A trigger with no settings beyond the base file and destination paths; its save and load only
 * delegate to TriggerBase.
 */
using System;
using CECommon.Interfaces;
using System.Xml;
using CECommon;

namespace CEImport.Triggers
{
    [Serializable]
    public class TriggerFileSimple : TriggerBase
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            return base.SaveToXml(xml);
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }

    }
}
