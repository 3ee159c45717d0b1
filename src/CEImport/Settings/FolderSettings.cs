/*
 * Keeps the working folders used during import, writes them to and reads them from an XML element,
 * and validates them before use. When the working folder is empty and the Windows temp folder
 * exists, both saving and loading fill in a subfolder there. The advanced recognition folder is
 * copied into a global setting whenever it is assigned, including on load.
 */
using CECommon;
using CECommon.Interfaces;
using System.Xml;

namespace CEImport.Settings;

[Serializable]
public class FolderSettings : IValidate, IMigrate
{
    #region Properties
    public string TempFolder { get; set; }

    private string abbyyTempFolder;
    public string AbbyyTempFolder
    {
        get
        {
            return abbyyTempFolder;
        }
        set
        {
            abbyyTempFolder = value;
            // Copies every assignment to Global, so code reading the global value sees the loaded
            // or edited folder without holding this object.
            Global.AbbyyTempFolder = value;
        }
    }
    public bool IsNoDeletion { get; set; }
    #endregion Properties

    #region Methods
    public FolderSettings()
    {
        TempFolder = "";
    }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement main = xml.CreateElement("FolderSettings");

        // Saving fills in the default working folder on the object itself, so the value persists
        // after the call, not just in the XML.
        if (TempFolder.Length == 0 && Directory.Exists("C:\\Windows\\Temp"))
        {
            TempFolder = System.IO.Path.Combine("C:\\Windows\\Temp", "Octobox");
        }

        var node = xml.CreateElement("TempFolder");
        node.InnerText = TempFolder;
        main.AppendChild(node);

        node = xml.CreateElement("AbbyyTempFolder");
        node.InnerText = AbbyyTempFolder;
        main.AppendChild(node);

        node = xml.CreateElement("IsNoDeletion");
        node.InnerText = IsNoDeletion.ToString();
        main.AppendChild(node);

        return (main);
    }

    public FolderSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        var n = xnMain.SelectSingleNode("FolderSettings");
        TempFolder = SettingsLoader.LoadString(n, "TempFolder", optional);
        AbbyyTempFolder = SettingsLoader.LoadString(n, "AbbyyTempFolder", optional);
        IsNoDeletion = SettingsLoader.LoadBoolean(n, "IsNoDeletion", optional);

        // Same default as SaveToXml, applied after load so an empty stored value still yields a
        // usable folder when the Windows temp folder exists.
        if (TempFolder.Length == 0 && Directory.Exists("C:\\Windows\\Temp"))
        {
            TempFolder = System.IO.Path.Combine("C:\\Windows\\Temp", "Octobox");
        }
        return this;
    }

    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var res = new List<ValidateResult>();
        if (string.IsNullOrWhiteSpace(TempFolder) || !Directory.Exists(TempFolder))
        {
            if (string.IsNullOrWhiteSpace(TempFolder))
            {
                res.Add(new ValidateResult("The working folder is not set"));
            }
            else
            {
                res.Add(new ValidateResult("The working folder '" + TempFolder + "' does not exist"));
            }
        }

        // A null folder is skipped; a path starting with two backslashes is a UNC share and is
        // rejected.
        if (AbbyyTempFolder != null && AbbyyTempFolder.StartsWith(@"\\"))
        {
            res.Add(new ValidateResult("The advanced recognition working folder '" + AbbyyTempFolder + "' cannot be set to a network path"));
        }

        return res;
    }

    public void Migrate(ConfigMigration migration)
    {
        // Only the working folder takes part in migration; the recognition folder and the deletion
        // flag are left unchanged.
        TempFolder = migration.Migrate(TempFolder, MigrationProperties.LocalFolderDefault);
    }

    #endregion Methods
}
