/*
 * Wraps Microsoft Graph calls against a single user mailbox as blocking methods that list folders
 * and messages, fetch raw messages, and move, delete or flag them. Each public method builds a
 * path under /users/{mailbox} with UserPath and Segment, then goes through GetJson or SendJson
 * into Send. Send attaches a fresh bearer token from GetToken, retries transient statuses and
 * turns failures into exceptions with readable messages. Listing follows @odata.nextLink pages
 * until a page has none, and recursive message listing walks child folders depth first. The
 * credential, scopes, mailbox and base URL are fixed at construction and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Aspose.Email;
using CECommon;

namespace CEImport.BaseConnectors
{
  /// <summary>
  /// Every async HTTP and token call is awaited with GetAwaiter().GetResult(), so each method
  /// blocks its calling thread until the request finishes; cancellation comes only from the token
  /// each method takes.
  /// </summary>
  internal sealed class MsGraphMailClient : IMsGraphMailClient, IDisposable
  {
    private readonly HttpClient _httpClient;
    private readonly TokenCredential _credential;
    private readonly string[] _scopes;
    private readonly string _mailbox;
    private readonly string _baseUrl;
    private readonly MsGraphAuthTypes _authType;
    private readonly Action<TimeSpan, CancellationToken> _delay;

    /// <summary>
    /// Used when no client is passed in, so every instance built without one shares this single
    /// HttpClient and its connection pool.
    /// </summary>
    private static readonly HttpClient _sharedHttpClient = new HttpClient();

    /// <summary>
    /// The trailing slash is trimmed from baseUrl so that appending paths that begin with '/' gives
    /// exactly one separator, e.g. a base ending in "v1.0/" plus "/users/..." becomes
    /// "v1.0/users/...". The delay hook lets the wait between retries be replaced; by default it
    /// blocks on Task.Delay, which throws if the token is cancelled during the wait.
    /// </summary>
    internal MsGraphMailClient(TokenCredential credential, string[] scopes, string mailbox, string baseUrl, MsGraphAuthTypes authType, HttpClient httpClient = null, Action<TimeSpan, CancellationToken> delay = null)
    {
      _credential = credential;
      _scopes = scopes;
      _mailbox = mailbox;
      _baseUrl = baseUrl.TrimEnd('/');
      _authType = authType;
      _httpClient = httpClient ?? _sharedHttpClient;
      _delay = delay ?? ((retryDelay, cancellationToken) => Task.Delay(retryDelay, cancellationToken).GetAwaiter().GetResult());
    }

    public GraphMailboxInfo GetMailboxInfo(CancellationToken ct)
    {
      // Two separate GETs use Graph's well-known folder names to resolve the root and the inbox to
      // their real ids.
      GraphMailFolderInfo root = GetFolder("msgfolderroot", ct);
      GraphMailFolderInfo inbox = GetFolder("inbox", ct);
      return new GraphMailboxInfo(root.Id, inbox.Id);
    }

    public GraphMailFolderInfo GetFolder(string folderId, CancellationToken ct)
    {
      using (JsonDocument json = GetJson(UserPath("/mailFolders/" + Segment(folderId)), ct))
      {
        return GraphMailFolderInfo.FromJson(json.RootElement);
      }
    }

    public List<GraphMailFolderInfo> ListSubFolders(string parentFolderId, CancellationToken ct)
    {
      List<GraphMailFolderInfo> folders = new List<GraphMailFolderInfo>();
      // includeHiddenFolders keeps hidden folders in the list, and the page size of 1000 cuts the
      // number of pages; any further pages still arrive through nextLink.
      string url = UserPath("/mailFolders/" + Segment(parentFolderId) + "/childFolders?includeHiddenFolders=true&$top=1000");
      // The loop ends when a page has no @odata.nextLink; a nextLink is a full URL, which
      // AbsoluteUrl passes through unchanged.
      while (!string.IsNullOrWhiteSpace(url))
      {
        using (JsonDocument json = GetJson(url, ct))
        {
          JsonElement value;
          // A page without a value array adds nothing but still gets its nextLink checked.
          if (json.RootElement.TryGetProperty("value", out value))
          {
            foreach (JsonElement item in value.EnumerateArray())
            {
              folders.Add(GraphMailFolderInfo.FromJson(item));
            }
          }

          JsonElement nextLink;
          url = json.RootElement.TryGetProperty("@odata.nextLink", out nextLink) ? nextLink.GetString() : null;
        }
      }

      return folders;
    }

    public GraphMailFolderInfo CreateFolder(string parentFolderId, string displayName, CancellationToken ct)
    {
      string body = JsonSerializer.Serialize(new Dictionary<string, object>
      {
        { "displayName", displayName },
        { "isHidden", false }
      });
      using (JsonDocument json = SendJson(HttpMethod.Post, UserPath("/mailFolders/" + Segment(parentFolderId) + "/childFolders"), body, ct))
      {
        return GraphMailFolderInfo.FromJson(json.RootElement);
      }
    }

    public void DeleteFolder(string folderId, CancellationToken ct)
    {
      // The empty using only disposes the response; Send has already thrown for any failing
      // status, so reaching this point means success.
      using (Send(HttpMethod.Delete, UserPath("/mailFolders/" + Segment(folderId)), null, ct))
      {
      }
    }

    /// <summary>
    /// Returns the messages of one folder and, when recursive, of every descendant: the parent's
    /// messages first, then each child's whole subtree in the order ListSubFolders returns the
    /// children. Each level is fully paged before the next is visited, and all results are held in
    /// memory at once.
    /// </summary>
    public List<MsGraphMessageInfo> ListMessages(string folderId, MsGraphMailQuery query, bool recursive, CancellationToken ct, int top = 100)
    {
      List<MsGraphMessageInfo> messages = new List<MsGraphMessageInfo>();
      string url = UserPath("/mailFolders/" + Segment(folderId) + "/messages?" + BuildMessagesQuery(query, top));
      while (!string.IsNullOrWhiteSpace(url))
      {
        using (JsonDocument json = GetJson(url, ct))
        {
          JsonElement value;
          if (json.RootElement.TryGetProperty("value", out value))
          {
            foreach (JsonElement item in value.EnumerateArray())
            {
              messages.Add(MsGraphMessageInfo.FromJson(item));
            }
          }

          JsonElement nextLink;
          url = json.RootElement.TryGetProperty("@odata.nextLink", out nextLink) ? nextLink.GetString() : null;
        }
      }

      // The recursive call passes true, so the whole subtree is visited, and each folder costs an
      // extra ListSubFolders request even when it has no children.
      if (recursive)
      {
        foreach (GraphMailFolderInfo folder in ListSubFolders(folderId, ct))
        {
          messages.AddRange(ListMessages(folder.Id, query, true, ct, top));
        }
      }

      return messages;
    }

    public MailMessage FetchMessage(string messageId, CancellationToken ct)
    {
      // The $value segment returns the raw MIME content rather than JSON, so this method reads the
      // stream directly instead of going through GetJson.
      using (HttpResponseMessage response = Send(HttpMethod.Get, UserPath("/messages/" + Segment(messageId) + "/$value"), null, ct))
      using (Stream stream = response.Content.ReadAsStreamAsync(ct).GetAwaiter().GetResult())
      using (MemoryStream buffer = new MemoryStream())
      {
        // The body is copied into a memory buffer and rewound before loading because the network
        // stream is read once and may not seek; the response and the streams are disposed when the
        // using blocks end.
        stream.CopyTo(buffer);
        buffer.Position = 0;
        return MailMessage.Load(buffer, new EmlLoadOptions());
      }
    }

    public string MoveMessage(string messageId, string destinationFolderId, CancellationToken ct)
    {
      string body = JsonSerializer.Serialize(new Dictionary<string, string>
      {
        { "destinationId", destinationFolderId }
      });
      using (JsonDocument json = SendJson(HttpMethod.Post, UserPath("/messages/" + Segment(messageId) + "/move"), body, ct))
      {
        JsonElement id;
        // The id from the move response is returned so that callers can keep using it after the
        // move; if the response has no id, the id that was passed in is returned.
        return json.RootElement.TryGetProperty("id", out id) ? id.GetString() : messageId;
      }
    }

    public void DeleteMessage(string messageId, bool permanent, CancellationToken ct)
    {
      // A permanent delete is sent as a POST to the permanentDelete action; otherwise a plain
      // DELETE goes to the message.
      if (permanent)
      {
        using (Send(HttpMethod.Post, UserPath("/messages/" + Segment(messageId) + "/permanentDelete"), null, ct))
        {
          return;
        }
      }

      using (Send(HttpMethod.Delete, UserPath("/messages/" + Segment(messageId)), null, ct))
      {
      }
    }

    public void SetReadFlag(string messageId, bool isRead, CancellationToken ct)
    {
      string body = JsonSerializer.Serialize(new Dictionary<string, bool>
      {
        { "isRead", isRead }
      });
      // The PATCH body carries only isRead, so no other property of the message is sent.
      using (Send(new HttpMethod("PATCH"), UserPath("/messages/" + Segment(messageId)), body, ct))
      {
      }
    }

    /// <summary>
    /// Builds the query string, e.g. top 100 with an unread-only query gives
    /// "$top=100&amp;$select=...&amp;$filter=isRead%20eq%20false". Only the filter is escaped, the
    /// select list is sent as written, and an empty filter adds no $filter part.
    /// </summary>
    internal static string BuildMessagesQuery(MsGraphMailQuery query, int top)
    {
      List<string> parts = new List<string>();
      parts.Add("$top=" + top.ToString());
      parts.Add("$select=id,receivedDateTime,subject,internetMessageId,from,toRecipients,ccRecipients,isRead,parentFolderId,importance");

      string filter = query.BuildFilter();
      if (!string.IsNullOrWhiteSpace(filter))
        parts.Add("$filter=" + Uri.EscapeDataString(filter));

      return string.Join("&", parts);
    }

    /// <summary>
    /// Parses the whole body into a JsonDocument that the caller must dispose; parsing finishes
    /// before the response and stream are disposed, so the document does not depend on them.
    /// </summary>
    private JsonDocument GetJson(string url, CancellationToken ct)
    {
      using (HttpResponseMessage response = Send(HttpMethod.Get, url, null, ct))
      using (Stream stream = response.Content.ReadAsStreamAsync(ct).GetAwaiter().GetResult())
      {
        return JsonDocument.Parse(stream);
      }
    }

    private JsonDocument SendJson(HttpMethod method, string url, string body, CancellationToken ct)
    {
      using (HttpResponseMessage response = Send(method, url, body, ct))
      using (Stream stream = response.Content.ReadAsStreamAsync(ct).GetAwaiter().GetResult())
      {
        return JsonDocument.Parse(stream);
      }
    }

    /// <summary>
    /// Retries for up to four attempts in total while MailRetryPolicy counts the status as
    /// transient. Each attempt needs a new request message, because one request object can't be
    /// sent twice, and it fetches a new token. With ResponseHeadersRead the body is not buffered,
    /// so on success the caller owns the response and reads the body from it.
    /// </summary>
    private HttpResponseMessage Send(HttpMethod method, string url, string body, CancellationToken ct)
    {
      for (int attempt = 1; ; attempt++)
      {
        HttpRequestMessage request = new HttpRequestMessage(method, AbsoluteUrl(url));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(ct));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
        {
          request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult();
        // Leaves the loop on a non-transient status or on the fourth attempt. For example, three
        // transient replies followed by a fourth failing one make that fourth reply throw, while a
        // non-transient 404 on the first attempt throws at once.
        if (!MailRetryPolicy.IsGraphTransientStatusCode(response.StatusCode) || attempt >= 4)
        {
          if (response.IsSuccessStatusCode)
            return response;

          // The body is read before disposing so that its error detail can go into the exception
          // message.
          string responseText = response.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult();
          response.Dispose();
          throw new Exception(BuildRequestFailureMessage(response.StatusCode, response.ReasonPhrase, responseText));
        }

        // The wait is taken from the response headers before the response is disposed.
        TimeSpan retryDelay = GetRetryDelay(response.Headers);
        response.Dispose();
        _delay(retryDelay, ct);
      }
    }

    internal static TimeSpan GetRetryDelay(System.Net.Http.Headers.HttpResponseHeaders headers)
    {
      return MailRetryPolicy.GetRetryDelay(headers);
    }

    private string GetToken(CancellationToken ct)
    {
      // The filters are checked in order: an AADSTS50076 failure under Ropc gets its own message,
      // and under DeviceCode the AADSTS7000218 check runs before the generic device-code wrap. Any
      // other authentication failure propagates unchanged.
      try
      {
        // A new TokenRequestContext is built on every call; any reuse of tokens is up to the
        // credential.
        AccessToken token = _credential.GetToken(new TokenRequestContext(_scopes), ct);
        return token.Token;
      }
      catch (AuthenticationFailedException ex) when (IsRopcMfaRequired(ex))
      {
        throw new InvalidOperationException("MS Graph ROPC authentication failed: Microsoft Entra ID requires multi-factor authentication for this user (AADSTS50076). ROPC cannot complete MFA or other interactive Conditional Access challenges. Use MS Graph device-code authentication for delegated MFA sign-in, use client credentials for app-only mailbox access, or adjust the Azure Conditional Access/MFA policy for this dedicated account.", ex);
      }
      catch (AuthenticationFailedException ex) when (_authType == MsGraphAuthTypes.DeviceCode && IsPublicClientFlowDisabled(ex))
      {
        throw new InvalidOperationException(GetPublicClientFlowDisabledMessage(), ex);
      }
      catch (AuthenticationFailedException ex) when (_authType == MsGraphAuthTypes.DeviceCode)
      {
        throw new InvalidOperationException("MS Graph device-code authentication failed: " + GetExceptionMessages(ex), ex);
      }
    }

    private string UserPath(string path)
    {
      // The mailbox is escaped as one path segment, so '@' in an address becomes %40.
      return _baseUrl + "/users/" + Segment(_mailbox) + path;
    }

    private string AbsoluteUrl(string url)
    {
      // URLs that start with "http" in any case, such as nextLink values, are used as given;
      // anything else gets the base URL prefixed.
      if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        return url;

      return _baseUrl + url;
    }

    private static string Segment(string value)
    {
      // Null becomes an empty segment instead of throwing.
      return Uri.EscapeDataString(value ?? "");
    }

    /// <summary>
    /// Returns error.message from a Graph error body, or the raw text if the body isn't JSON or
    /// lacks that field. The bare catch swallows parse errors, so building a failure message does
    /// not itself throw on a malformed body.
    /// </summary>
    private static string ExtractErrorMessage(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
        return "";

      try
      {
        using (JsonDocument json = JsonDocument.Parse(text))
        {
          JsonElement error;
          if (json.RootElement.TryGetProperty("error", out error))
          {
            JsonElement message;
            if (error.TryGetProperty("message", out message))
              return message.GetString();
          }
        }
      }
      catch
      {
      }

      return text;
    }

    /// <summary>
    /// Picks wording by status: 401, 403, 404, 429, then any 5xx, otherwise a generic line. The 404
    /// text always starts with "ErrorItemNotFound:", whatever the body says. A status with an empty
    /// reason phrase falls back to the enum name, e.g. "429 TooManyRequests".
    /// </summary>
    internal static string BuildRequestFailureMessage(HttpStatusCode statusCode, string reasonPhrase, string responseText)
    {
      string detail = BuildErrorDetail(responseText);
      string status = (int)statusCode + " " + (!string.IsNullOrWhiteSpace(reasonPhrase) ? reasonPhrase : statusCode.ToString());

      if (statusCode == HttpStatusCode.Unauthorized)
        return "MS Graph authentication failed (" + status + "): " + detail + ". Check the tenant/client settings and delegated token sign-in.";

      if (statusCode == HttpStatusCode.Forbidden)
        return "MS Graph authorization failed (" + status + "): " + detail + ". Check Graph API permissions, admin consent, mailbox access and application access policies.";

      if (statusCode == HttpStatusCode.NotFound)
        return "ErrorItemNotFound: MS Graph resource not found (" + status + "): " + detail;

      if (statusCode == HttpStatusCode.TooManyRequests)
        return "MS Graph throttling limit reached (" + status + "): " + detail + ". Retry later or reduce polling concurrency/rate.";

      if ((int)statusCode >= 500)
        return "MS Graph service/transient error (" + status + "): " + detail;

      return "MS Graph request failed (" + status + "): " + detail;
    }

    /// <summary>
    /// Joins code and message without repeating either. For example, code C with message M gives
    /// "C: M"; a message that already contains the code is used alone, and without a code the
    /// message or raw body is returned.
    /// </summary>
    private static string BuildErrorDetail(string text)
    {
      string message = ExtractErrorMessage(text);
      string code = ExtractErrorCode(text);

      if (string.IsNullOrWhiteSpace(code))
        return message;

      if (!string.IsNullOrWhiteSpace(message) && message.Contains(code, StringComparison.OrdinalIgnoreCase))
        return message;

      if (!string.IsNullOrWhiteSpace(message))
        return code + ": " + message;

      return code;
    }

    /// <summary>
    /// Uses the same parse as ExtractErrorMessage, but returns an empty string rather than the raw
    /// text when no code is found.
    /// </summary>
    private static string ExtractErrorCode(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
        return "";

      try
      {
        using (JsonDocument json = JsonDocument.Parse(text))
        {
          JsonElement error;
          if (json.RootElement.TryGetProperty("error", out error))
          {
            JsonElement code;
            if (error.TryGetProperty("code", out code))
              return code.GetString() ?? "";
          }
        }
      }
      catch
      {
      }

      return "";
    }

    private bool IsRopcMfaRequired(Exception ex)
    {
      return _authType == MsGraphAuthTypes.Ropc && ContainsExceptionText(ex, "AADSTS50076");
    }

    /// <summary>
    /// Walks the whole InnerException chain and compares without regard to case, so a code inside a
    /// wrapped exception still matches.
    /// </summary>
    private static bool ContainsExceptionText(Exception ex, string value)
    {
      while (ex != null)
      {
        if (ex.Message != null && ex.Message.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
          return true;

        ex = ex.InnerException;
      }

      return false;
    }

    private static bool IsPublicClientFlowDisabled(Exception ex)
    {
      return ContainsExceptionText(ex, "AADSTS7000218");
    }

    private static string GetPublicClientFlowDisabledMessage()
    {
      return "MS Graph device-code authentication failed: Microsoft Entra ID returned AADSTS7000218 because the app registration is not enabled as a public client. In Azure Portal > Microsoft Entra ID > App registrations > Authentication > Advanced settings, set 'Allow public client flows' to 'Yes'. Device-code authentication does not use a client secret.";
    }

    /// <summary>
    /// Joins the messages of the exception and all its inner exceptions with spaces, dropping blank
    /// messages and exact duplicates.
    /// </summary>
    private static string GetExceptionMessages(Exception ex)
    {
      List<string> messages = new List<string>();
      while (ex != null)
      {
        if (!string.IsNullOrWhiteSpace(ex.Message))
          messages.Add(ex.Message);

        ex = ex.InnerException;
      }

      return string.Join(" ", messages.Distinct());
    }

    /// <summary>
    /// Releases nothing; the HttpClient in use is either the shared static one or the one passed to
    /// the constructor.
    /// </summary>
    public void Dispose()
    {
    }
  }
}
