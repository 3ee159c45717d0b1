// Stand-in for the mail server that notification mails go to: runs LocalSmtpServer for tries (arguments: port folder).
using SmtpStandIn;

using (var server = new LocalSmtpServer())
{
    server.Start(int.Parse(args[0]), args[1]);
    Console.WriteLine($"SMTP stand-in on 127.0.0.1:{args[0]}, storing messages in {Path.GetFullPath(args[1])}. Ctrl+C stops.");
    var stop = new TaskCompletionSource();
    Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
    stop.Task.Wait();
}
