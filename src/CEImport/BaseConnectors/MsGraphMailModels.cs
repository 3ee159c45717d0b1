/*
 * Defines the records the Graph mail client returns and the query it sends. FromJson factories
 * turn single Graph JSON items into folder and message records; missing optional fields become
 * empty strings, zero or DateTime.MinValue, while a missing id throws from GetProperty.
 * MsGraphMailQuery renders its fields as an OData filter string, which BuildMessagesQuery escapes
 * and appends as $filter. MsGraphMessageInfoExt pairs a message with the folder name and id it is
 * tracked under.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Aspose.Email;

namespace CEImport.BaseConnectors
{
  internal sealed class GraphMailboxInfo
  {
    internal GraphMailboxInfo(string rootId, string inboxId)
    {
      RootId = rootId;
      InboxId = inboxId;
    }
    internal string RootId { get; }
    internal string InboxId { get; }
  }

  internal sealed class GraphMailFolderInfo
  {
    internal string Id { get; init; }
    internal string DisplayName { get; init; }
    internal int ChildFolderCount { get; init; }

    /// <summary>
    /// A childFolderCount that is absent or not a JSON number gives 0.
    /// </summary>
    internal static GraphMailFolderInfo FromJson(JsonElement item)
    {
      JsonElement displayName;
      JsonElement childCount;
      return new GraphMailFolderInfo
      {
        Id = item.GetProperty("id").GetString(),
        DisplayName = item.TryGetProperty("displayName", out displayName) ? displayName.GetString() : "",
        ChildFolderCount = item.TryGetProperty("childFolderCount", out childCount) && childCount.ValueKind == JsonValueKind.Number ? childCount.GetInt32() : 0
      };
    }
  }

  internal sealed class MsGraphMessageInfo
  {
    internal string Id { get; init; }
    internal string MessageId { get; init; }
    internal string Subject { get; init; }
    internal string From { get; init; }
    internal List<string> To { get; init; } = new List<string>();
    internal List<string> Cc { get; init; } = new List<string>();
    internal DateTime DateReceived { get; init; }
    internal long Size { get; init; }

    /// <summary>
    /// Absent text fields become empty strings. A missing, non-string or unparsable
    /// receivedDateTime gives DateTime.MinValue, and a missing or non-numeric size gives 0.
    /// </summary>
    internal static MsGraphMessageInfo FromJson(JsonElement item)
    {
      JsonElement messageId;
      JsonElement subject;
      JsonElement receivedDateTime;
      DateTime dateReceived;
      JsonElement size;
      return new MsGraphMessageInfo
      {
        Id = item.GetProperty("id").GetString(),
        MessageId = item.TryGetProperty("internetMessageId", out messageId) ? messageId.GetString() : "",
        Subject = item.TryGetProperty("subject", out subject) ? subject.GetString() : "",
        From = ReadEmailAddress(item, "from"),
        To = ReadRecipients(item, "toRecipients"),
        Cc = ReadRecipients(item, "ccRecipients"),
        DateReceived = item.TryGetProperty("receivedDateTime", out receivedDateTime) && receivedDateTime.ValueKind == JsonValueKind.String && DateTime.TryParse(receivedDateTime.GetString(), out dateReceived) ? dateReceived : DateTime.MinValue,
        Size = item.TryGetProperty("size", out size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0
      };
    }

    /// <summary>
    /// Each recipient entry wraps its address in "emailAddress", so that property is what gets
    /// read. Entries that format as blank are skipped, and a missing or non-array property gives an
    /// empty list.
    /// </summary>
    private static List<string> ReadRecipients(JsonElement item, string propertyName)
    {
      List<string> values = new List<string>();
      JsonElement recipients;
      if (!item.TryGetProperty(propertyName, out recipients) || recipients.ValueKind != JsonValueKind.Array)
        return values;

      foreach (JsonElement recipient in recipients.EnumerateArray())
      {
        string value = ReadEmailAddress(recipient, "emailAddress");
        if (!string.IsNullOrWhiteSpace(value))
          values.Add(value);
      }

      return values;
    }

    /// <summary>
    /// Accepts either a wrapper with a nested emailAddress, as "from" has, or the address object
    /// itself. Name N with address A gives "N &lt;A&gt;"; a blank address, or a name equal to the
    /// address ignoring case, gives the name alone; a blank name gives the address.
    /// </summary>
    private static string ReadEmailAddress(JsonElement item, string propertyName)
    {
      JsonElement value;
      if (!item.TryGetProperty(propertyName, out value) || value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
        return "";

      JsonElement emailAddress = value;
      if (value.TryGetProperty("emailAddress", out JsonElement nestedEmailAddress))
        emailAddress = nestedEmailAddress;

      string name = emailAddress.TryGetProperty("name", out JsonElement nameValue) ? nameValue.GetString() : "";
      string address = emailAddress.TryGetProperty("address", out JsonElement addressValue) ? addressValue.GetString() : "";

      if (string.IsNullOrWhiteSpace(name))
        return address ?? "";

      if (string.IsNullOrWhiteSpace(address) || name.Equals(address, StringComparison.OrdinalIgnoreCase))
        return name;

      return name + " <" + address + ">";
    }
  }

  internal sealed class MsGraphMessageInfoExt
  {
    public MsGraphMessageInfoExt(string mailFolder, string mailFolderId, MsGraphMessageInfo info)
    {
      Info = info;
      MailFolder = mailFolder;
      MailFolderId = mailFolderId;
    }

    public string MailFolder { get; set; }
    public string MailFolderId { get; set; }
    public MsGraphMessageInfo Info { get; set; }
  }

  /// <summary>
  /// Holds either a message-id lookup or a date and unread range: each constructor sets only its
  /// own fields, and Empty sets none, so its filter is empty.
  /// </summary>
  internal sealed class MsGraphMailQuery
  {
    internal static readonly MsGraphMailQuery Empty = new MsGraphMailQuery();
    private readonly DateTime? _since;
    private readonly DateTime? _before;
    private readonly bool _unreadOnly;
    private readonly string _messageId;

    private MsGraphMailQuery() { }

    internal MsGraphMailQuery(DateTime since, DateTime before, bool unreadOnly)
    {
      _since = since;
      _before = before;
      _unreadOnly = unreadOnly;
    }

    internal MsGraphMailQuery(string messageId)
    {
      _messageId = messageId;
    }

    internal string BuildFilter()
    {
      List<string> parts = new List<string>();

      // A message id overrides every other condition; single quotes are doubled as OData string
      // literals need, so a'b is written as 'a''b'.
      if (!string.IsNullOrWhiteSpace(_messageId))
      {
        parts.Add("internetMessageId eq '" + _messageId.Replace("'", "''") + "'");
        return string.Join(" and ", parts);
      }

      // A since year of 1900 or earlier, or a before year after 2050, counts as an open bound and
      // adds no clause, e.g. DateTime.MinValue as since or DateTime.MaxValue as before.
      if (_since.HasValue && _since.Value.Year > 1900)
        parts.Add("receivedDateTime ge " + ToGraphDate(_since.Value));

      if (_before.HasValue && _before.Value.Year <= 2050)
        parts.Add("receivedDateTime lt " + ToGraphDate(_before.Value));

      if (_unreadOnly)
        parts.Add("isRead eq false");

      // Clauses are joined with " and " in the order since, before, unread; with no clause set, an
      // empty string is returned.
      return string.Join(" and ", parts);
    }

    /// <summary>
    /// Converts to UTC first, and ToUniversalTime treats a value of Unspecified kind as local. The
    /// result is an unquoted timestamp with a Z suffix.
    /// </summary>
    private static string ToGraphDate(DateTime value)
    {
      return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }
  }
}
