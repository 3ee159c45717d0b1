using CECommon.Interfaces;
using CECommon.Structures;
using System.Xml;
using System.Xml.Serialization;

namespace CEImport.Settings;

/// <summary>Log files of the service: whether and where they are written and how long they are kept.</summary>
[Serializable]
public class LoggingSettings : IValidate
{
    public enum LogRemovalTypes { Never, OneDay, OneWeek, TwoWeeks, OneMonth, TwoMonths, ThreeMonths, SixMonths, OneYear }

    public bool Enabled { get; set; }
    public string LogFolder { get; set; } = "";
    public LogRemovalTypes LogRemovalType { get; set; }

    /// <summary>Info progress messages are logged only at this level.</summary>
    public ProgressTypes ProgressType { get; set; }
    public bool IsStoreInfoFrom { get; set; }
    public bool IsStoreInfoSubject { get; set; }
    public bool IsStoreInfoAttachments { get; set; }

    private string currentLogFileName;

    /// <summary>
    /// Set with a date (the service sets the current time) and read as the log file of that day,
    /// LogFolder\yyyyMM\Octobox_yyyyMMdd.log, whose month folder is created when logging is on.
    /// </summary>
    [XmlIgnore]
    public string CurrentLogFileName
    {
        get => currentLogFileName;
        set
        {
            var date = DateTime.TryParse(value, out var d) ? d : DateTime.Now;
            var folder = Path.Combine(LogFolder ?? "", date.ToString("yyyyMM"));
            if (Enabled && !string.IsNullOrWhiteSpace(LogFolder))
            {
                Directory.CreateDirectory(folder);
            }
            currentLogFileName = Path.Combine(folder, "Octobox_" + date.ToString("yyyyMMdd") + ".log");
        }
    }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        return SettingsXml.Save(xml, xml.CreateElement("LoggingSettings"), this);
    }

    public LoggingSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        SettingsXml.Load(xnMain.SelectSingleNode("LoggingSettings"), this, optional);
        return this;
    }

    public List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var res = new List<ValidateResult>();
        if (Enabled && (string.IsNullOrWhiteSpace(LogFolder) || !Directory.Exists(LogFolder)))
        {
            res.Add(new ValidateResult("The log folder '" + LogFolder + "' does not exist", ValidateResult.Weights.Warning));
        }
        return res;
    }
}
