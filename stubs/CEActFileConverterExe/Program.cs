// Stand-in for the product's file-converter helper program: writes a mail message's body as a plain PDF and prints its path on a RESULT line.
using System.Net;
using System.Text.RegularExpressions;
using MsgReader.Outlook;

// Arguments as ProcessInitializer.ConvertHtmlBody passes them: message file, body file, with-header flag, process id, settings file.
if (args.Length != 5)
{
    Console.WriteLine("ERR:Only the e-mail body conversion is available in this stand-in.");
    return 1;
}
try
{
    string from, to, sent, subject, text, html;
    if (Path.GetExtension(args[0]).Equals(".msg", StringComparison.OrdinalIgnoreCase))
    {
        using var msg = new Storage.Message(args[0]);
        (from, to, sent, subject, text, html) = (msg.GetEmailSender(false, false), msg.GetEmailRecipients(RecipientType.To, false, false), msg.SentOn?.ToString(), msg.Subject, msg.BodyText, msg.BodyHtml);
    }
    else
    {
        var eml = MsgReader.Mime.Message.Load(new FileInfo(args[0]));
        (from, to, sent, subject, text, html) = (eml.Headers.From?.ToString(), string.Join("; ", eml.Headers.To), eml.Headers.DateSent.ToString(), eml.Headers.Subject, eml.TextBody?.GetBodyAsText(), eml.HtmlBody?.GetBodyAsText());
    }
    var lines = new List<string>();
    if (bool.Parse(args[2]))
        lines.AddRange(new[] { "From: " + from, "To: " + to, "Sent: " + sent, "Subject: " + subject, "" });
    lines.Add(string.IsNullOrEmpty(html) ? text ?? "" : HtmlToText(html));
    // The body file gets the extension .pdf, the name ProcessInitializer removes after a timeout.
    string output = Path.ChangeExtension(args[1], ".pdf");
    File.WriteAllBytes(output, StandIn.PlainPdf.Write(subject ?? "", lines));
    Console.WriteLine("RESULT:" + output);
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine("ERR:" + ex.Message.ReplaceLineEndings(" "));
    return 1;
}

static string HtmlToText(string html)
{
    html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    html = Regex.Replace(Regex.Replace(html, @"\s+", " "), @"<br\b[^>]*>|</(p|div|tr|li|h\d)>", "\n", RegexOptions.IgnoreCase);
    return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
}
