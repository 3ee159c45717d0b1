/*
 * Holds an account group identified by a Guid and converts it to and from an XML element.
 * SaveToXml writes Id, Name and Description as child elements of an element named after the
 * runtime type. LoadFromXml reads the same three values back through SettingsLoader and returns
 * the same instance. Validation, migration and the store and paste hooks do nothing here and are
 * left for subclasses to override.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using CECommon;
using CECommon.Interfaces;

namespace CEImport.Settings
{
    [Serializable]
    public class AccountGroup : IAccountGroup
    {
        /// <summary>
        /// Each new group gets a fresh Guid until LoadFromXml replaces it with the saved one.
        /// </summary>
        public AccountGroup()
        {
            Id = Guid.NewGuid();
        }

        #region ISettings Members

        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid ProjectId { get; set; }

        public string Description { get; set; }

        
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The element name comes from GetType().FullName, so a subclass instance writes an
            // element named after the subclass rather than AccountGroup.
            XmlElement xeHead = xml.CreateElement(this.GetType().FullName);
            XmlElement xe = xml.CreateElement("Id");
            xe.InnerText = Id.ToString();
            xeHead.AppendChild(xe);

            xe = xml.CreateElement("Name");
            xe.InnerText = Name;
            xeHead.AppendChild(xe);

            xe = xml.CreateElement("Description");
            xe.InnerText = Description;
            xeHead.AppendChild(xe);

            return xeHead;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {

            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);

            return this;
        }

        public virtual List<ValidateResult> Validate(List<Guid> projectIds)
        { 
            return new List<ValidateResult>();
        }

        public void Migrate(ConfigMigration migration)
        {

        }

        #endregion ISettings Members

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }
    }
}
