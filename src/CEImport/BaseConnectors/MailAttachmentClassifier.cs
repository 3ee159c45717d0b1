/*
 * Decides whether an Aspose.Email linked resource should be imported as its own attachment.
 * Non-inline resources and inline PDFs are always imported. Any other inline resource is imported
 * only when neither a "cid:" reference to its content ID nor its content link appears in the HTML
 * or plain-text body. All body searches are case-insensitive substring matches.
 */
using Aspose.Email;
using CECommon.Structures;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Classifies linked resources exposed by Aspose.Email by how they are referenced from the message body.
    /// </summary>
    internal static class MailAttachmentClassifier
    {
        internal static bool ShouldImportLinkedResource(
            MailMessage message,
            LinkedResource resource,
            MailAttachmentTypes attachmentType,
            string fileName)
        {
            // Resources that are not inline skip the body search entirely.
            if (attachmentType != MailAttachmentTypes.Inline)
            {
                return true;
            }

            // An inline PDF is kept even when the body references it. For example, "scan.PDF"
            // gives ".PDF", which matches when case is ignored.
            if (string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An inline resource that the body references is treated as part of the message and is
            // not imported. An unreferenced one is imported.
            return !IsReferencedFromBody(message, resource);
        }

        internal static bool IsReferencedFromBody(MailMessage message, LinkedResource resource)
        {
            if (message == null || resource == null)
            {
                return false;
            }

            // For example, "<Image001@host>" becomes "Image001@host", which is then searched for
            // as "cid:Image001@host".
            string cid = NormalizeContentId(resource.ContentId);
            if (!string.IsNullOrWhiteSpace(cid))
            {
                string cidReference = "cid:" + cid;
                if (ContainsReference(message.HtmlBody, cidReference) || ContainsReference(message.Body, cidReference))
                {
                    return true;
                }
            }

            // This is the fallback when no cid match is found: the content link, as originally
            // written, is searched for in the same two bodies.
            string contentLink = resource.ContentLink?.OriginalString;
            return !string.IsNullOrWhiteSpace(contentLink)
                && (ContainsReference(message.HtmlBody, contentLink) || ContainsReference(message.Body, contentLink));
        }

        private static string NormalizeContentId(string contentId)
        {
            if (string.IsNullOrWhiteSpace(contentId))
            {
                return string.Empty;
            }

            // Whitespace is trimmed first so that the angle brackets sit at the ends. Trim then
            // removes every leading and trailing '<' and '>'.
            string normalized = contentId.Trim().Trim('<', '>');
            // Removing an existing prefix keeps the search string from becoming "cid:cid:...".
            if (normalized.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("cid:".Length);
            }

            return normalized;
        }

        private static bool ContainsReference(string body, string reference)
        {
            // A null or empty body counts as containing no reference.
            return !string.IsNullOrEmpty(body)
                && body.IndexOf(reference, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
