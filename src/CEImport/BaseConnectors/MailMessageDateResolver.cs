/*
 * Picks a mail timestamp. The message's own Date is returned unless it is DateTime.MinValue. In
 * that case, and only for ".msg" paths, the file is reloaded as a MAPI message and its creation
 * time is used. The two-argument overload holds the choice rule, so the file-based overload only
 * gathers the creation time.
 */
using System.IO;
using Aspose.Email;
using Aspose.Email.Mapi;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Resolves the most reliable mail timestamp from an Aspose message.
    /// </summary>
    internal static class MailMessageDateResolver
    {
        internal static DateTime Resolve(MailMessage message, string messageFilePath)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            DateTime messageDate = message.Date;
            // DateTime.MinValue means "no date". Paths that are not .msg return the date
            // unchanged, even when it is MinValue.
            if (messageDate != DateTime.MinValue
                || !string.Equals(Path.GetExtension(messageFilePath), ".msg", StringComparison.OrdinalIgnoreCase))
            {
                return messageDate;
            }

            try
            {
                using MapiMessage mapiMessage = MapiMessage.Load(messageFilePath);
                DateTime? creationTime = mapiMessage.GetPropertyDateTime(MapiPropertyTag.PR_CREATION_TIME);
                return Resolve(messageDate, creationTime);
            }
            catch
            {
                // Any exception from loading the file or reading the property falls back to the
                // message date, which may be MinValue.
                return messageDate;
            }
        }

        internal static DateTime Resolve(DateTime messageDate, DateTime? creationTime)
        {
            if (messageDate != DateTime.MinValue)
            {
                return messageDate;
            }

            // For example, if messageDate is MinValue and creationTime is null or MinValue,
            // MinValue is returned.
            return creationTime.HasValue && creationTime.Value != DateTime.MinValue
                ? creationTime.Value
                : messageDate;
        }
    }
}
