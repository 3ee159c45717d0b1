namespace CEImport.Settings;

/// <summary>
/// Named by a part of BaseConnector (<c>using static</c>); the structure of an imported document is
/// chosen by MailImportContentStructures, so this type holds no members.
/// </summary>
public static class DocumentStructure
{
}
