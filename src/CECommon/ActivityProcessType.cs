/*
 * Base class for the condition types of an activity, with XML save and load hooks plus validation
 * and store hooks that do nothing by default. Subclasses add child elements to the element from
 * SaveToXml and read them back in LoadFromXml.
 */
using System.Xml;
using CECommon.Interfaces;

namespace CECommon
{
    /// <summary>
    /// How an activity condition is evaluated; saved as an "ActivityProcessType" element inside
    /// its settings.
    /// </summary>
    [Serializable]
    public abstract class ActivityProcessType
    {
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement("ActivityProcessType");
        }

        public virtual ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Returning this lets a caller load into an existing instance and use the result
            // directly.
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

    /// <summary>A condition evaluated by a user script class.</summary>
    [Serializable]
    public abstract class ActivityProcessTypeScript : ActivityProcessType
    {
        public string ScriptClass { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xe = base.SaveToXml(xml);
            // Reading back looks for the same ScriptClass element name, so both names must change
            // together.
            var node = xml.CreateElement("ScriptClass");
            node.InnerText = ScriptClass;
            xe.AppendChild(node);
            return xe;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
            return this;
        }
    }
}
