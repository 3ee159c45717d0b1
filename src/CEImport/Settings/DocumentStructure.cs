namespace CEImport.Settings;

/// <summary>
/// Named by BaseConnector.MessageExtraction.cs (<c>using static</c>); the structure of an imported document is
/// chosen by MailImportContentStructures, so this type holds no members.
/// </summary>
public static class DocumentStructure
{
}
