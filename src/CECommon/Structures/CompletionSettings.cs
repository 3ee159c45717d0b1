using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>
/// Settings of the completion step: what happens to the source file or mail after a batch, and
/// the mail folder a mail is moved to.
/// </summary>
[Serializable]
public class CompletionSettings : SettingsProfile
{
    public FinalizeLogic FinalizeLogicFile { get; set; }
    public FinalizeLogic FinalizeLogicMail { get; set; }

    /// <summary>The target path is a custom path whose segments hold field placeholders and is created when missing.</summary>
    public bool IsMailFolderCustom { get; set; }

    /// <summary>Mail folder path below the mailbox root, segments separated by '/'.</summary>
    public string MailFolderTargetPath { get; set; }

    public bool SetAsRead { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xn = base.SaveToXml(xml);
        foreach (var (name, value) in new (string, object)[] { ("FinalizeLogicFile", FinalizeLogicFile), ("FinalizeLogicMail", FinalizeLogicMail), ("IsMailFolderCustom", IsMailFolderCustom), ("MailFolderTargetPath", MailFolderTargetPath), ("SetAsRead", SetAsRead) })
        {
            var xe = xml.CreateElement(name);
            xe.InnerText = value?.ToString();
            xn.AppendChild(xe);
        }
        return xn;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        FinalizeLogicFile = LoadFinalizeLogic(xnMain, "FinalizeLogicFile", optional);
        FinalizeLogicMail = LoadFinalizeLogic(xnMain, "FinalizeLogicMail", optional);
        IsMailFolderCustom = SettingsLoader.LoadBoolean(xnMain, "IsMailFolderCustom", optional);
        MailFolderTargetPath = SettingsLoader.LoadString(xnMain, "MailFolderTargetPath", optional);
        SetAsRead = SettingsLoader.LoadBoolean(xnMain, "SetAsRead", optional);
        return this;
    }

    private static FinalizeLogic LoadFinalizeLogic(XmlNode xnMain, string name, bool optional)
    {
        var text = SettingsLoader.LoadString(xnMain, name, optional);
        return string.IsNullOrWhiteSpace(text) ? FinalizeLogic.None : Enum.Parse<FinalizeLogic>(text);
    }
}
