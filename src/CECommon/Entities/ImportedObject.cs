using System.ComponentModel.DataAnnotations;

namespace CECommon.Structures;

/// <summary>
/// A message, file, folder or PST seen by an import; LastAccessed and ActiveServiceId mark the service holding it.
/// </summary>
public class ImportedObject
{
    [Key]
    public int Id { get; set; }
    public string? Name { get; set; }
    public ImportObjectTypes ObjectType { get; set; }
    public string? UniqueUri { get; set; }
    public string? From { get; set; }
    public string? Subject { get; set; }
    public string? To { get; set; }
    public long Size { get; set; }
    public string? UserName { get; set; }
    public string? ParentFolder { get; set; }
    public DateTime? DateReceived { get; set; }
    public DateTime? DateLastModified { get; set; }
    public DateTime? LastAccessed { get; set; }
    public int? ActiveServiceId { get; set; }
    public List<Process> Processes { get; set; } = new();
    public List<StatsProcess> StatsProcesses { get; set; } = new();
    public List<Attachments> Attachments { get; set; } = new();
}

public class Attachments
{
    [Key]
    public int Id { get; set; }
    public string? AttachmentName { get; set; }
}

/// <summary>
/// Per-document record of a process (hash, origin, review results); OrgDocumentId is set on copies of a document.
/// </summary>
public class ExtInfo
{
    [Key]
    public int Id { get; set; }
    public int ProcessId { get; set; }
    public int DocIndex { get; set; }
    public Guid DocumentId { get; set; }
    public Guid? OrgDocumentId { get; set; }
    public string? ParentId { get; set; }
    public string? FileName { get; set; }
    public string? Hash { get; set; }
    public DateTime? DateReceived { get; set; }
    public int? PageCount1 { get; set; }
    public int? PageCount2 { get; set; }
    public bool Clean { get; set; }
    public bool Deleted { get; set; }
    public bool Ignored { get; set; }
    public bool SpecificDesc { get; set; }
    public string? UserFileName { get; set; }
    public string? Note { get; set; }
    public string? RemovalGrounds { get; set; }
    public string? ValUsers { get; set; }
}

/// <summary>
/// Index entry of an imported file by path, with its document properties and mirror (ORF) file.
/// </summary>
public class ExtInfoFile
{
    [Key]
    public Guid Id { get; set; }
    public string Filepath { get; set; }
    public string? FileName { get; set; }
    public string? Extension { get; set; }
    public string? Hash { get; set; }
    public string? OrfFileName { get; set; }
    public string? MetaAuthor { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaLastSavedBy { get; set; }
    public DateTime? MetaDateCreated { get; set; }
    public DateTime? MetaDateLastChanged { get; set; }
}
