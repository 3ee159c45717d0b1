/*
 * Entity Framework entities for the reporting database. Process is one import process, with
 * nullable id and navigation pairs to its imported object, account, workflow, execution container,
 * profile, project and service, plus state, timing, licence counts and tags. It owns its
 * ProcessStep rows, each one activity run. ExternalProcessInfo is a flat class without a key that
 * gathers process, object and account values in one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CECommon.Structures;

/// <summary>
/// A running import process in the reporting database; finished processes move to StatsProcess.
/// </summary>
public class Process
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// Each nullable XId property next to an X navigation is picked up by EF convention as that
    /// relation's foreign key, so a null id means the process has no such link.
    /// </summary>
    public int? ImportedObjectId { get; set; }
    public ImportedObject? ImportedObject { get; set; }
    public int? AccountId { get; set; }
    public Accounts? Account { get; set; }
    public int? WorkflowId { get; set; }
    public Workflows? Workflow { get; set; }
    public int? ExecutionContainerId { get; set; }
    public ExecutionContainers? ExecutionContainer { get; set; }
    public int? ProfileId { get; set; }
    public Profiles? Profile { get; set; }
    public int? ProjectId { get; set; }
    public Projects? Project { get; set; }
    /// <summary>
    /// ServerId does not match the navigation name Service, so the ForeignKey attribute is what
    /// ties the two together; without it EF would add a separate shadow key.
    /// </summary>
    public int? ServerId { get; set; }
    [ForeignKey(nameof(ServerId))]
    public Services? Service { get; set; }
    /// <summary>
    /// This is a plain id with no navigation property, so EF sets up no relation or constraint for
    /// it by convention.
    /// </summary>
    public int? ParentProcessId { get; set; }
    public string? AccountGroup { get; set; }
    public ActivityTypes ActivityType { get; set; }
    public ActivityStates ActivityState { get; set; }
    public ProcessStates ProcessState { get; set; }
    public InitProcessActions InitProcessAction { get; set; }
    public string? ProcessNote { get; set; }
    public string? MatchedRules { get; set; }
    public DateTime? StartDownloadTime { get; set; }
    public DateTime? EndDownloadTime { get; set; }
    public DateTime? StartProcessTime { get; set; }
    public DateTime? EndProcessTime { get; set; }
    public DateTime? LastUpdateTime { get; set; }
    public string? SrcMailFolder { get; set; }
    public string? ProcMailFolder { get; set; }
    /// <summary>
    /// These counts are non-nullable, so their columns are required and new rows hold 0 unless set.
    /// </summary>
    public int LicenseCount { get; set; }
    public int AdvLicenseCount { get; set; }
    public int PageLicenseCount { get; set; }
    public int PageCount { get; set; }
    public string? Version { get; set; }
    public string? ExternalProcessObjectPath { get; set; }
    public Guid NextActivityId { get; set; }
    public string? NextActivityName { get; set; }
    public int Priority { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsExternalActivityFinished { get; set; }
    public bool BodyImported { get; set; }
    public bool CorruptedImportMailSent { get; set; }
    /// <summary>Set outside the service (portal) when a process is closed or asked to run again.</summary>
    public bool ProcessFinished { get; set; }
    public bool ReprocessPending { get; set; }
    public string? CallbackUri { get; set; }
    public string? ProcessTag1 { get; set; }
    public string? ProcessTag2 { get; set; }
    public string? ProcessTag3 { get; set; }
    public string? ProcessTag4 { get; set; }
    public string? ProcessTag5 { get; set; }
    public string? ProcessTagDescription { get; set; }
    public string? LastActiveUser { get; set; }
    /// <summary>
    /// Starts as an empty list so steps can be added without a null check; it is the other end of
    /// ProcessStep.Process.
    /// </summary>
    public List<ProcessStep> ProcessSteps { get; set; } = new();
}

/// <summary>
/// One activity run of a process; ObjectPath holds the saved batch state the process can restart from.
/// </summary>
public class ProcessStep
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// Required on the navigation makes the relation mandatory: EF gives ProcessStep a non-nullable
    /// shadow foreign key to Process, so the database rejects a step without one.
    /// </summary>
    [Required]
    public Process Process { get; set; }
    public Guid ActivityId { get; set; }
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
    public string? ObjectPath { get; set; }
}

/// <summary>
/// An open process as listed for resuming and monitoring.
/// </summary>
public class ExternalProcessInfo
{
    /// <summary>
    /// This reuses the Process id and enums but holds related account and object values as plain
    /// strings instead of navigations.
    /// </summary>
    public int ProcessId { get; set; }
    public int? ParentProcessId { get; set; }
    public ImportObjectTypes ImportObjectType { get; set; }
    public string? Account { get; set; }
    public string? AccountUserName { get; set; }
    public string? AccountMailbox { get; set; }
    public string? AccountGroup { get; set; }
    public string? Workflow { get; set; }
    public ActivityTypes ActivityType { get; set; }
    public string? ActivityName { get; set; }
    public ActivityStates ActivityState { get; set; }
    public ProcessStates ProcessState { get; set; }
    public string? FileName { get; set; }
    public string? From { get; set; }
    public string? Subject { get; set; }
    public string? MailFolder { get; set; }
    public string? ProcessingMailFolder { get; set; }
    public string? SourceMailFolder { get; set; }
    public string? UniqueUri { get; set; }
    public string? ExternalProcessObjectPath { get; set; }
    public string? ExternalProcessNote { get; set; }
    public string? ProcessServer { get; set; }
    public bool IsExternalProcess { get; set; }
    public string? User { get; set; }
    public int DocumentCount { get; set; }
    public int DocumentCountError { get; set; }
    public Guid NextActivityId { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime LastUpdateTime { get; set; }
    public string? Version { get; set; }
    public int Priority { get; set; }
    public string? ProcessTag1 { get; set; }
    public string? ProcessTag2 { get; set; }
    public string? ProcessTag3 { get; set; }
    public string? ProcessTag4 { get; set; }
    public string? ProcessTag5 { get; set; }
    public string? ProcessTagDescription { get; set; }
}
