/*
 * Holds the test-documents folder and four file-type switches, saved as a TestDocumentsSettings
 * element with one child per value. Loading expects that element as a child of the node it is
 * given, and migration rewrites only the folder, treated as a path.
 */
using CECommon.Interfaces;
using System;
using System.Xml;
using CECommon;

namespace CEImport.Settings
{
    [Serializable]
    public class TestDocumentsSettings : IMigrate
    {
        public TestDocumentsSettings()
        {
            // PDF starts enabled for new settings; LoadFromXml overwrites it with whatever the
            // loader returns for UsePdf.
            UsePdf = true;
        }

        public string DocumentsFolder { get; set; }
        public bool UsePng { get; set; }
        public bool UsePdf { get; set; }
        public bool UseTif { get; set; }
        public bool UseJpg { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = xml.CreateElement("TestDocumentsSettings");

            var xnFolder = xml.CreateElement("DocumentsFolder");
            xnFolder.InnerText = DocumentsFolder;
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("UsePng");
            // Booleans are written with bool.ToString, giving "True" or "False".
            xnFolder.InnerText = UsePng.ToString();
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("UsePdf");
            xnFolder.InnerText = UsePdf.ToString();
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("UseTif");
            xnFolder.InnerText = UseTif.ToString();
            xn.AppendChild(xnFolder);

            xnFolder = xml.CreateElement("UseJpg");
            xnFolder.InnerText = UseJpg.ToString();
            xn.AppendChild(xnFolder);

            return xn;
        }
        public TestDocumentsSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            // If the TestDocumentsSettings child is missing, xn is null and that null is passed to
            // every loader call below.
            var xn = xnMain.SelectSingleNode("TestDocumentsSettings");

            DocumentsFolder = SettingsLoader.LoadString(xn, "DocumentsFolder", optional);

            UsePng = SettingsLoader.LoadBoolean(xn, "UsePng", optional);
            UsePdf = SettingsLoader.LoadBoolean(xn, "UsePdf", optional);
            UseTif = SettingsLoader.LoadBoolean(xn, "UseTif", optional);
            UseJpg = SettingsLoader.LoadBoolean(xn, "UseJpg", optional);
            return this;
        }
        public void Migrate(ConfigMigration migration)
        {
            // Only the folder is migrated; the file-type switches stay unchanged.
            DocumentsFolder = migration.Migrate(DocumentsFolder, MigrationProperties.Path);
        }
    }
}
