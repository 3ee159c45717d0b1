using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;
using CECommon.Interfaces;

namespace CECommon
{
    /// <summary>
    /// Base of every settings profile (activity settings, workflows, rules). A profile is saved as
    /// an element named after its type's full name, carrying its AssemblyQualifiedName so the
    /// loader can create it again, with the public read/write members of its type (secrets
    /// encrypted). Default profiles (IsDefault) stand for "disabled" and are not saved.
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        /// <summary>Raised by a profile that brings stored (pasted) profiles along: (profile, duplicateIfExists).</summary>
        public static event Action<SettingsProfile, bool> AddItemGlobal;

        /// <summary>Raised by a profile whose stored profile replaces an existing one.</summary>
        public static event Action<SettingsProfile> ReplaceItemGlobal;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ProjectId { get; set; }
        public bool IsDefault { get; set; }

        private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers = new();

        private XmlSerializer Serializer => serializers.GetOrAdd(GetType(), t => new XmlSerializer(t, new XmlRootAttribute(t.FullName)));

        private static bool IsBaseMember(string name) => typeof(SettingsProfile).GetProperty(name) != null;

        /// <summary>Writes the base fields, then the derived type's members as XmlSerializer writes them.</summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var xe = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));
            var doc = new XmlDocument();
            using (var writer = doc.CreateNavigator().AppendChild())
            {
                Serializer.Serialize(writer, this, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (!IsBaseMember(node.Name))
                {
                    if (PasswordEncryptor.IsSecret(node.Name))
                    {
                        node.InnerText = PasswordEncryptor.EncryptSetting(node.InnerText);
                    }
                    xe.AppendChild(xml.ImportNode(node, true));
                }
            }
            return xe;
        }

        /// <summary>Reads the base fields and the derived type's members written by SaveToXml.</summary>
        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            var xn = xnMain.CloneNode(true);
            foreach (XmlNode node in xn.ChildNodes)
            {
                if (PasswordEncryptor.IsSecret(node.Name))
                {
                    node.InnerText = PasswordEncryptor.DecryptSetting(node.InnerText);
                }
            }
            var loaded = Serializer.Deserialize(new XmlNodeReader(xn));
            foreach (var p in GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && !IsBaseMember(p.Name) && !p.IsDefined(typeof(XmlIgnoreAttribute), true)))
            {
                p.SetValue(this, p.GetValue(loaded));
            }
            return this;
        }

        /// <summary>Writes the fields of the base (type, Id, Name) into the profile's element.</summary>
        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xe)
        {
            xe.SetAttribute("AssemblyQualifiedName", GetType().AssemblyQualifiedName);
            var node = xml.CreateElement("Id");
            node.InnerText = Id.ToString();
            xe.AppendChild(node);
            node = xml.CreateElement("Name");
            node.InnerText = Name;
            xe.AppendChild(node);
            return xe;
        }

        /// <summary>Reads the fields written by SaveBaseToXml.</summary>
        public void LoadBaseToXml(XmlNode xnMain)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", false);
            Name = SettingsLoader.LoadString(xnMain, "Name", true);
        }

        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return Validate();
        }

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        public virtual void Migrate(ConfigMigration migration) { }

        /// <summary>Keeps copies of what the profile refers to (scripts, nested profiles) for a paste.</summary>
        public virtual void StoreItems() { }

        public virtual void UnStoreItems() { }

        public virtual void UpdateFromStored(RulePasteLogic logic) { }

        /// <summary>Wires the events of nested objects after loading.</summary>
        public virtual void UpdateEvents() { }

        public virtual bool HasProfileId(Guid id) => false;

        public virtual bool HasDatabaseId(Guid id) => false;

        public virtual bool HasLocatorId(Guid id) => false;

        public virtual int HasScriptCnt(string name) => 0;

        public virtual void ReplaceScript(string oldName, string newName) { }

        public virtual void ReplaceProfileId(Guid oldId, Guid newId) { }

        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId) { }

        public virtual void ReplaceLocatorId(Guid oldId, Guid newId) { }

        public virtual void ReplaceFormatterId(Guid oldId, Guid newId) { }

        public virtual void ReplaceValidationRuleId(Guid oldId, Guid newId) { }
    }
}
