// Stand-in for the mail server that notification mails go to: a local SMTP server (package SmtpServer) that stores each message as an .eml file.
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStandIn
{
    public class LocalSmtpServer : IDisposable
    {
        private SmtpServer.SmtpServer server;
        private CancellationTokenSource cancel;
        private Task running;

        /// <summary>
        /// Listens on 127.0.0.1 at the port; each message received is written to the folder as an .eml file.
        /// </summary>
        public void Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
                .Build();
            var services = new ServiceProvider();
            services.Add(new EmlStore(folder));
            server = new SmtpServer.SmtpServer(options, services);
            cancel = new CancellationTokenSource();
            running = server.StartAsync(cancel.Token);
        }

        public void Dispose()
        {
            if (server == null)
                return;
            server.Shutdown();
            cancel.Cancel();
            try { running.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            cancel.Dispose();
            server = null;
        }

        private class EmlStore : MessageStore
        {
            private readonly string folder;

            public EmlStore(string folder)
            {
                this.folder = folder;
            }

            public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                string path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
                await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
                return SmtpResponse.Ok;
            }
        }
    }
}
