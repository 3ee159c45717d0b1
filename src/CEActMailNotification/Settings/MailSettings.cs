using System.Xml.Serialization;
using CECommon;

namespace CEActMailNotification.Settings
{
    /// <summary>
    /// An SMTP server that mails are sent through, and the sender address they go out with.
    /// </summary>
    public class OutgoingMailSettings : SettingsProfile
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public string From { get; set; }
    }

    /// <summary>
    /// A notification mail: recipients, subject and body (all may hold field placeholders) and
    /// the outgoing mail profile it is sent through. A switched-off notification is a disabled step.
    /// </summary>
    public abstract class EmailNotificationSettings : SettingsProfile
    {
        public static event Func<Guid, OutgoingMailSettings> GetOutgoingMailSettings;

        public bool Enabled { get; set; }
        public Guid OutgoingMailSettingsId { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        [XmlIgnore]
        public OutgoingMailSettings OutgoingMailSettings => GetOutgoingMailSettings?.Invoke(OutgoingMailSettingsId);
    }

    public class EmailNotificationSettingsImportedForward : EmailNotificationSettings
    {
    }

    public class EmailNotificationSettingsImportedOriginator : EmailNotificationSettings
    {
    }

    public class EmailNotificationSettingsImportedOther : EmailNotificationSettings
    {
    }

    public class EmailNotificationSettingsErrorForward : EmailNotificationSettings
    {
    }

    public class EmailNotificationSettingsErrorOriginator : EmailNotificationSettings
    {
    }

    public class EmailNotificationSettingsErrorOther : EmailNotificationSettings
    {
    }
}
