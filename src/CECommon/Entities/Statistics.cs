/*
 * Entity classes for a reporting store of finished processes. A StatsProcess row holds a batch's
 * counts, times, flags and tags, and owns lists of process steps, rule steps and export batches;
 * each export batch in turn owns export documents. The data annotations mark keys and required
 * links for a database mapping. StatsProcess takes its key from the caller, while the other keys
 * carry no option that turns generation off. ArchivedDocStruct and PurgeHistory have no navigation
 * to the other classes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CECommon.Structures;

/// <summary>
/// A finished process kept for statistics; its Id is the Id the process had.
/// </summary>
public class StatsProcess
{
    /// <summary>
    /// DatabaseGeneratedOption.None means the database never assigns this key, so a caller must set
    /// Id before the row is added; two inserts with the same Id clash on the primary key.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Id { get; set; }
    public int? ImportedObjectId { get; set; }
    public int? AccountId { get; set; }
    public int? WorkflowId { get; set; }
    /// <summary>
    /// ExecutionContainerId pairs with the ExecutionContainer navigation below by the Entity
    /// Framework naming convention, so it acts as that link's foreign key; null means no container.
    /// </summary>
    public int? ExecutionContainerId { get; set; }
    public ExecutionContainers? ExecutionContainer { get; set; }
    public int? ServiceId { get; set; }
    public int? ProjectId { get; set; }
    public string? AccountGroup { get; set; }
    public bool BodyImported { get; set; }
    public InitProcessActions InitProcessAction { get; set; }
    public string? ProcessNote { get; set; }
    public string? MatchedRules { get; set; }
    public DateTime? StartDownloadTime { get; set; }
    public DateTime? EndDownloadTime { get; set; }
    public DateTime? StartProcessTime { get; set; }
    public DateTime? EndProcessTime { get; set; }
    public string? SrcMailFolder { get; set; }
    public string? ProcMailFolder { get; set; }
    public int LicenseCount { get; set; }
    public int AdvLicenseCount { get; set; }
    public int PageLicenseCount { get; set; }
    public int PageCount { get; set; }
    public int DocCount { get; set; }
    public int DocCountError { get; set; }
    public bool ObjectDeleted { get; set; }
    public ProcessStates ProcessState { get; set; }
    public bool MailForwarded { get; set; }
    public bool MailSentToAdmin { get; set; }
    public bool RepliedToSender { get; set; }
    public bool ErrorMailForwarded { get; set; }
    public bool ErrorMailSentToAdmin { get; set; }
    public bool RepliedErrorToSender { get; set; }
    public string? ProcessResultPath { get; set; }
    public bool ProcessResultCanDownload { get; set; }
    public DateTime? ProcessResultRemovedTime { get; set; }
    public string? ProcessResultRemovedByUser { get; set; }
    public string? ProcessTag1 { get; set; }
    public string? ProcessTag2 { get; set; }
    public string? ProcessTag3 { get; set; }
    public string? ProcessTag4 { get; set; }
    public string? ProcessTag5 { get; set; }
    public string? ProcessTagDescription { get; set; }
    public string? LastActiveUser { get; set; }
    /// <summary>
    /// Each child list starts empty rather than null, so a fresh instance can be filled with Add.
    /// Unlike StatsProcessStep, rule steps and export batches carry no reference back to this
    /// process.
    /// </summary>
    public List<StatsProcessStep> StatsProcessSteps { get; set; } = new();
    public List<StatsRuleStep> StatsRuleSteps { get; set; } = new();
    public List<StatsExportBatch> StatsExportBatches { get; set; } = new();
}

public class StatsProcessStep
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// [Required] makes the link to the parent process mandatory, so a step cannot be saved without
    /// its process.
    /// </summary>
    [Required]
    public StatsProcess StatsProcess { get; set; }
    public int ActivityIndex { get; set; }
    public string? ActivityName { get; set; }
    public ActivityTypes ActivityType { get; set; }
    public ActivityStates State { get; set; }
    public int DocCountStart { get; set; }
    public int DocCountEnd { get; set; }
    public int DocCountErrStart { get; set; }
    public int DocCountErrEnd { get; set; }
    public DateTime? StartProcessTime { get; set; }
    public DateTime? EndProcessTime { get; set; }
    public string? User { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// One rule tried during rule matching and whether it matched.
/// </summary>
public class StatsRuleStep
{
    [Key]
    public int Id { get; set; }
    public string? RuleName { get; set; }
    public bool IsMatched { get; set; }
    /// <summary>
    /// Unlike the nullable process times, these are plain DateTime values, so an unset one is
    /// stored as DateTime.MinValue.
    /// </summary>
    public DateTime StartProcessTime { get; set; }
    public DateTime EndProcessTime { get; set; }
}

/// <summary>
/// An exported batch of a process with the archived copies of its source message.
/// </summary>
public class StatsExportBatch
{
    [Key]
    public int Id { get; set; }
    public string? ArchivedMessageFileName { get; set; }
    public string? ArchivedMessageReplyFileName { get; set; }
    public List<StatsExportDoc> StatsExportDocs { get; set; } = new();
}

public class StatsExportDoc
{
    [Key]
    public int Id { get; set; }
    public string? ArchivedOrgPage { get; set; }
}

/// <summary>
/// An archived copy of an exported document (BaseDocStructId is the StatsExportDoc).
/// </summary>
public class ArchivedDocStruct
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// BaseDocStructId is a plain int with no navigation property, so nothing in these annotations
    /// ties it to another table; the link holds only as far as the code writing it keeps it.
    /// </summary>
    public int BaseDocStructId { get; set; }
    public string? ArchivedDoc { get; set; }
}

public class PurgeHistory
{
    [Key]
    public int Id { get; set; }
    public DateTime LastPurge { get; set; }
    public bool PurgeSuccess { get; set; }
    public int RecordsPurged { get; set; }
    public int FilesPurged { get; set; }
    public string? PurgeNote { get; set; }
}
