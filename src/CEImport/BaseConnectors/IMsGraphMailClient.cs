/*
 * Declares the mail operations a connector needs: reading mailbox and folder details, creating,
 * listing and deleting folders, listing messages in a folder, fetching a message as an Aspose
 * MailMessage, and moving, deleting or marking messages read. Every call takes a cancellation
 * token.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Aspose.Email;

namespace CEImport.BaseConnectors;

internal interface IMsGraphMailClient : IDisposable {
  GraphMailboxInfo GetMailboxInfo(CancellationToken ct);
  GraphMailFolderInfo GetFolder(string folderId, CancellationToken ct);
  List<GraphMailFolderInfo> ListSubFolders(string parentFolderId, CancellationToken ct);
  GraphMailFolderInfo CreateFolder(string parentFolderId, string displayName, CancellationToken ct);
  void DeleteFolder(string folderId, CancellationToken ct);

  /// <summary>
  /// A caller that omits top passes 100.
  /// </summary>
  List<MsGraphMessageInfo> ListMessages(
      string folderId,
      MsGraphMailQuery query,
      bool recursive,
      CancellationToken ct,
      int top = 100);

  MailMessage FetchMessage(string messageId, CancellationToken ct);

  string MoveMessage(string messageId, string destinationFolderId, CancellationToken ct);
  void DeleteMessage(string messageId, bool permanent, CancellationToken ct);
  void SetReadFlag(string messageId, bool isRead, CancellationToken ct);
}
