using Aspose.Email;
using CEActMailNotification.Settings;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CEActMailNotification
{
    public static class OutgoingMailSender
    {
        /// <summary>
        /// Sends msg through the SMTP server of settings (SSL as the server's port asks for it when
        /// EnableSsl is set; a login only when a user name is set). A message without sender goes
        /// out from settings.From. verbose reports each step of the conversation to log.
        /// </summary>
        public static void Send(OutgoingMailSettings settings, MailMessage msg, CancellationToken ct, Action<string> log, bool verbose = false)
        {
            if (string.IsNullOrWhiteSpace(settings?.Host))
            {
                throw new Exception("No outgoing mail server is configured");
            }
            MimeMessage mime;
            using (var ms = new MemoryStream())
            {
                msg.Save(ms, SaveOptions.DefaultEml);
                ms.Position = 0;
                mime = MimeMessage.Load(ms, ct);
            }
            if (mime.From.Count == 0 && !string.IsNullOrWhiteSpace(settings.From))
            {
                mime.From.Add(MailboxAddress.Parse(settings.From));
            }
            using var client = new SmtpClient();
            if (verbose) log?.Invoke($"Connecting to {settings.Host}:{settings.Port}...");
            client.Connect(settings.Host, settings.Port, settings.EnableSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None, ct);
            if (!string.IsNullOrEmpty(settings.UserName))
            {
                if (verbose) log?.Invoke("Logging in as " + settings.UserName + "...");
                client.Authenticate(settings.UserName, settings.PassWord ?? "", ct);
            }
            client.Send(mime, ct);
            client.Disconnect(true, ct);
            log?.Invoke($"Mail '{mime.Subject}' sent to {string.Join("; ", mime.To.Mailboxes.Select(p => p.Address))}");
        }
    }
}
