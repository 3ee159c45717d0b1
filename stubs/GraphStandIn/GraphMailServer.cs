// Stand-in for Microsoft Graph's mail API and its sign-in, for tests and tries: a small HTTP server on 127.0.0.1 that
// serves the mail endpoints MsGraphMailClient calls from a folder tree of .eml files (the root folder is the mailbox's
// msgfolderroot, its subfolders "Inbox" and "Deleted Items" the well-known folders, a "<file>.eml.read" file beside a
// message marks it read), and a TokenCredential whose tokens the server accepts.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.Core;
using MimeKit;

namespace GraphStandIn
{
    /// <summary>
    /// Hands out a fixed bearer token; the server accepts only the token of its own Credential.
    /// </summary>
    public sealed class GraphStandInCredential : TokenCredential
    {
        private readonly string _token;

        public GraphStandInCredential(string token)
        {
            _token = token;
        }

        /// <summary>
        /// Scopes and claims in the request context are ignored: every call returns the same token,
        /// with an expiry one hour after the call.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new AccessToken(_token, DateTimeOffset.UtcNow.AddHours(1));
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(GetToken(requestContext, cancellationToken));
        }
    }

    public sealed class GraphMailServer : IDisposable
    {
        private static readonly Regex FilterClause = new Regex(@"(\w+) (eq|ne|lt|le|gt|ge) ('(?:[^']|'')*'|[^ )]+)");
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token = Guid.NewGuid().ToString("N");
        private readonly string _origin;

        /// <summary>
        /// Serves the mailbox kept in rootFolder (created with Inbox and Deleted Items when missing) on a free port.
        /// </summary>
        public GraphMailServer(string rootFolder)
        {
            RootFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
            Directory.CreateDirectory(Path.Combine(RootFolder, "Inbox"));
            Directory.CreateDirectory(Path.Combine(RootFolder, "Deleted Items"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _origin = "http://127.0.0.1:" + port;
            BaseUrl = _origin + "/v1.0";
            Credential = new GraphStandInCredential(_token);
            _listener.Prefixes.Add(_origin + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string RootFolder { get; }

        /// <summary>The Graph base URL to give the client, e.g. http://127.0.0.1:PORT/v1.0.</summary>
        public string BaseUrl { get; }

        public TokenCredential Credential { get; }

        /// <summary>When set, the next request is answered 429 with Retry-After: 1, and the switch clears.</summary>
        public bool ThrottleNextRequest { get; set; }

        /// <summary>The largest page the server returns whatever $top asks; the rest follows by @odata.nextLink.</summary>
        public int MaxPageSize { get; set; } = 1000;

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Requests are taken and answered one at a time on this single loop, where Graph serves
        /// them concurrently; the loop ends once Dispose closes the listener and GetContextAsync
        /// throws.
        /// </summary>
        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Reply(ctx, 500, Error("InternalServerError", ex.Message));
                    }
                    catch
                    {
                    }
                }
            }
        }

        private bool Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest request = ctx.Request;
            if (ThrottleNextRequest)
            {
                ThrottleNextRequest = false;
                ctx.Response.AddHeader("Retry-After", "1");
                return Reply(ctx, 429, Error("TooManyRequests", "Too many requests, retry after 1 second."));
            }

            if (request.Headers["Authorization"] != "Bearer " + _token)
                return Reply(ctx, 401, Error("InvalidAuthenticationToken", "Access token is empty or invalid."));

            string raw = request.RawUrl ?? "";
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            Dictionary<string, string> query = (q < 0 ? "" : raw.Substring(q + 1)).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string body = new StreamReader(request.InputStream).ReadToEnd();
            JsonElement json = body.Length > 0 ? JsonDocument.Parse(body).RootElement : default;
            if (segments.Length < 5 || segments[0] != "v1.0" || segments[1] != "users")
                return Reply(ctx, 400, Error("BadRequest", "Unsupported request " + path));

            // The user segment (segments[2]) is never read, so every user id reaches the same
            // mailbox, and only the segment after the item id takes part in routing; deeper paths
            // are routed as if they stopped there.
            string route = request.HttpMethod + " " + segments[3] + (segments.Length > 5 ? "/" + segments[5] : "");
            if (segments[3] == "mailFolders")
            {
                string dir = FolderPath(segments[4]);
                if (dir == null || !Directory.Exists(dir))
                    return NotFound(ctx);

                switch (route)
                {
                    case "GET mailFolders":
                        return Reply(ctx, 200, FolderJson(dir));
                    case "GET mailFolders/childFolders":
                        return Page(ctx, path, query, Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal).Select(FolderJson).ToList());
                    case "POST mailFolders/childFolders":
                        string name = json.GetProperty("displayName").GetString();
                        if (Directory.GetDirectories(dir).Any(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)))
                            return Reply(ctx, 409, Error("ErrorFolderExists", "A folder with the specified name already exists."));

                        return Reply(ctx, 201, FolderJson(Directory.CreateDirectory(Path.Combine(dir, name)).FullName));
                    case "DELETE mailFolders":
                        string deleted = Path.Combine(RootFolder, "Deleted Items");
                        if (Path.GetDirectoryName(dir) == deleted)
                            Directory.Delete(dir, true);
                        else
                            Directory.Move(dir, Unique(deleted, Path.GetFileName(dir)));
                        return Reply(ctx, 204, null);
                    case "GET mailFolders/messages":
                        query.TryGetValue("$filter", out string filter);
                        // Every clause FilterClause finds in $filter must hold, whatever joins
                        // them, so an "or" acts as "and", and functions such as startswith match
                        // no clause and are dropped; $orderby is not read, so messages come in
                        // ordinal file-name order.
                        List<Dictionary<string, object>> messages = Directory.GetFiles(dir, "*.eml").OrderBy(f => f, StringComparer.Ordinal)
                            .Select(MessageJson).Where(m => filter == null || FilterClause.Matches(filter).All(c => Test(m[c.Groups[1].Value], c.Groups[2].Value, c.Groups[3].Value))).ToList();
                        if (query.TryGetValue("$select", out string select))
                        {
                            string[] fields = select.Split(',');
                            messages = messages.Select(m => m.Where(p => p.Key == "id" || fields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)).ToList();
                        }

                        return Page(ctx, path, query, messages);
                }
            }
            else if (segments[3] == "messages")
            {
                string file = Decode(segments[4], 'M');
                if (file == null || !File.Exists(file))
                    return NotFound(ctx);

                switch (route)
                {
                    case "GET messages/$value":
                        byte[] mime = File.ReadAllBytes(file);
                        ctx.Response.ContentType = "text/plain";
                        ctx.Response.ContentLength64 = mime.Length;
                        ctx.Response.OutputStream.Write(mime);
                        ctx.Response.Close();
                        return true;
                    case "POST messages/move":
                        string dest = FolderPath(json.GetProperty("destinationId").GetString());
                        if (dest == null || !Directory.Exists(dest))
                            return NotFound(ctx);

                        return Reply(ctx, 201, MessageJson(MoveMessage(file, dest)));
                    case "DELETE messages" when Path.GetDirectoryName(file) != Path.Combine(RootFolder, "Deleted Items"):
                        MoveMessage(file, Path.Combine(RootFolder, "Deleted Items"));
                        return Reply(ctx, 204, null);
                    case "DELETE messages":
                    case "POST messages/permanentDelete":
                        File.Delete(file);
                        File.Delete(file + ".read");
                        return Reply(ctx, 204, null);
                    // Only isRead is applied; other properties in the body are ignored, where
                    // Graph would update them.
                    case "PATCH messages":
                        if (json.TryGetProperty("isRead", out JsonElement isRead))
                        {
                            if (isRead.GetBoolean())
                                File.WriteAllText(file + ".read", "");
                            else
                                File.Delete(file + ".read");
                        }

                        return Reply(ctx, 200, MessageJson(file));
                }
            }

            return Reply(ctx, 400, Error("BadRequest", "Unsupported request " + request.HttpMethod + " " + path));
        }

        private bool Page(HttpListenerContext ctx, string path, Dictionary<string, string> query, IList<Dictionary<string, object>> items)
        {
            int top = Math.Min(query.TryGetValue("$top", out string t) ? int.Parse(t) : 10, MaxPageSize);
            int skip = query.TryGetValue("$skip", out string s) ? int.Parse(s) : 0;
            Dictionary<string, object> result = new Dictionary<string, object> { ["value"] = items.Skip(skip).Take(top).ToList() };
            if (skip + top < items.Count)
            {
                query["$skip"] = (skip + top).ToString();
                result["@odata.nextLink"] = _origin + path + "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            }

            return Reply(ctx, 200, result);
        }

        private static bool Test(object value, string op, string literal)
        {
            int cmp;
            if (literal.StartsWith('\''))
                cmp = string.Compare(value as string, literal.Substring(1, literal.Length - 2).Replace("''", "'"), StringComparison.Ordinal);
            else if (value is bool b)
                cmp = b.CompareTo(bool.Parse(literal));
            else
                cmp = DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture).CompareTo(DateTimeOffset.Parse(literal, CultureInfo.InvariantCulture));

            return op switch
            {
                "eq" => cmp == 0,
                "ne" => cmp != 0,
                "lt" => cmp < 0,
                "le" => cmp <= 0,
                "gt" => cmp > 0,
                _ => cmp >= 0
            };
        }

        private static string MoveMessage(string file, string destDir)
        {
            if (Path.GetDirectoryName(file) == destDir)
                return file;

            string target = Unique(destDir, Path.GetFileName(file));
            File.Move(file, target);
            if (File.Exists(file + ".read"))
                File.Move(file + ".read", target + ".read");
            return target;
        }

        private static string Unique(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
                path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "-" + i + Path.GetExtension(name));
            return path;
        }

        private Dictionary<string, object> FolderJson(string dir)
        {
            string rel = Rel(dir);
            // Unlike Graph's mailFolder, no totalItemCount or unreadItemCount is given.
            return new Dictionary<string, object>
            {
                ["id"] = Encode('F', rel),
                ["displayName"] = rel == "" ? "Top of Information Store" : Path.GetFileName(dir),
                ["parentFolderId"] = rel == "" ? null : Encode('F', Rel(Path.GetDirectoryName(dir))),
                ["childFolderCount"] = Directory.GetDirectories(dir).Length
            };
        }

        private Dictionary<string, object> MessageJson(string file)
        {
            MimeMessage message = MimeMessage.Load(file);
            // receivedDateTime comes from the Date header, or from the file's last write time when
            // there is none, not from when a server received the message; the resource carries
            // only these properties, with no body or attachment fields.
            DateTimeOffset received = message.Date != DateTimeOffset.MinValue ? message.Date : File.GetLastWriteTimeUtc(file);
            return new Dictionary<string, object>
            {
                ["id"] = Encode('M', Rel(file)),
                ["receivedDateTime"] = received.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["subject"] = message.Subject ?? "",
                ["internetMessageId"] = message.MessageId == null ? null : "<" + message.MessageId + ">",
                ["from"] = Recipient(message.From.Mailboxes.FirstOrDefault()),
                ["toRecipients"] = message.To.Mailboxes.Select(Recipient).ToList(),
                ["ccRecipients"] = message.Cc.Mailboxes.Select(Recipient).ToList(),
                ["isRead"] = File.Exists(file + ".read"),
                ["parentFolderId"] = Encode('F', Rel(Path.GetDirectoryName(file))),
                ["importance"] = message.Importance.ToString().ToLowerInvariant()
            };
        }

        private static object Recipient(MailboxAddress address)
        {
            return address == null ? null : new { emailAddress = new { name = address.Name ?? "", address = address.Address } };
        }

        private static bool NotFound(HttpListenerContext ctx)
        {
            Reply(ctx, 404, Error("ErrorItemNotFound", "The specified object was not found in the store."));
            return true;
        }

        private static object Error(string code, string message)
        {
            return new { error = new { code, message } };
        }

        private static bool Reply(HttpListenerContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
            }

            ctx.Response.Close();
            return true;
        }

        /// <summary>
        /// Well-known names map to their folders; any other id is the encoded path relative to the root.
        /// </summary>
        private string FolderPath(string id)
        {
            // Only these three well-known names are known; others that Graph accepts, such as
            // sentitems or drafts, fall to Decode, which gives null, and so a 404.
            return id.ToLowerInvariant() switch
            {
                "msgfolderroot" => RootFolder,
                "inbox" => Path.Combine(RootFolder, "Inbox"),
                "deleteditems" => Path.Combine(RootFolder, "Deleted Items"),
                _ => Decode(id, 'F')
            };
        }

        private string Rel(string path)
        {
            return path == RootFolder ? "" : Path.GetRelativePath(RootFolder, path).Replace('\\', '/');
        }

        private static string Encode(char kind, string rel)
        {
            return kind + Convert.ToBase64String(Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private string Decode(string id, char kind)
        {
            if (string.IsNullOrEmpty(id) || id[0] != kind)
                return null;

            string b64 = id.Substring(1).Replace('-', '+').Replace('_', '/');
            try
            {
                string rel = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
                return rel == "" ? RootFolder : Path.Combine(RootFolder, rel);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
