/*
 * Base for file import triggers, holding a file path and a destination path and writing them as
 * FilePath and DestPath children of a Trigger element. Subclasses call the base SaveToXml and
 * LoadFromXml, then append or read their own fields on that same element. Validation and the store
 * and paste hooks are empty defaults that subclasses override when they keep external items.
 */
using System;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using System.Collections.Generic;

namespace CEImport.Triggers
{
    [Serializable]
    public abstract class TriggerBase
    {
        public string FilePath { get; set; }

        public string DestPath { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeHead = xml.CreateElement("Trigger");
            XmlElement xe = xml.CreateElement("FilePath");
            xe.InnerText = FilePath;
            xeHead.AppendChild(xe);
            xe = xml.CreateElement("DestPath");
            xe.InnerText = DestPath;
            xeHead.AppendChild(xe);

            return xeHead;
        }

        public virtual TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            FilePath = SettingsLoader.LoadString(xnMain, "FilePath", optional);
            DestPath = SettingsLoader.LoadString(xnMain, "DestPath", optional);
            return this;
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public virtual void StoreItems() { }

        public virtual void UnStoreItems() { }

        public virtual void UpdateFromStored(RulePasteLogic logic) { }
    }
}
