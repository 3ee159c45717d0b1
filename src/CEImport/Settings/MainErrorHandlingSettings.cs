using CEActMailNotification.Settings;
using System.Xml;

namespace CEImport.Settings;

/// <summary>
/// Where and when the service mails its own errors (failed imports, activity timeouts, a stopped
/// service). The mail bodies are the templates in the program's Notifications folder.
/// </summary>
[Serializable]
public class MainErrorHandlingSettings
{
    public bool SendAlertMailOnInitialError { get; set; }
    public bool SendAlertMailOnActivityTimeout { get; set; }

    /// <summary>Seconds an activity may run before the timeout mail goes out.</summary>
    public int ActivityTimeout { get; set; } = 3600;

    /// <summary>Seconds within which the same error is mailed only once; 0 mails every time.</summary>
    public int ErrorNotificationInterval { get; set; }
    public string OutgoingMailErrorTo { get; set; } = "";
    public Guid OutgoingMailSettingsErrorId { get; set; }

    public OutgoingMailSettings OutgoingMailSettingsError =>
        ProfilesCollection.OutgoingMailSettingsProfiles?.FirstOrDefault(p => p.Id == OutgoingMailSettingsErrorId) as OutgoingMailSettings;

    public string BodyInitialError => ReadBody("BodyInitialError.html");
    public string BodyActivityTimeout => ReadBody("BodyActivityTimeout.html");
    public string BodyServiceStop => ReadBody("BodyServiceStop.html");

    /// <summary>A missing template gives an empty body, so an error mail still goes out.</summary>
    private static string ReadBody(string fileName)
    {
        var path = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications", fileName);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        return SettingsXml.Save(xml, xml.CreateElement("MainErrorHandlingSettings"), this);
    }

    public MainErrorHandlingSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        SettingsXml.Load(xnMain.SelectSingleNode("MainErrorHandlingSettings"), this, optional);
        return this;
    }
}
