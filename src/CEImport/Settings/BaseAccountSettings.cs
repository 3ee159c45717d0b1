using CEActExtraction.Settings.Patterns.PatternTypes;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEImport.Triggers;
using System.Xml;

namespace CEImport.Settings;

/// <summary>
/// An import account: where batches come from (a folder, an Exchange or Graph mailbox, PST files
/// or the API), how they are picked up, and the rules flow that chooses a workflow for each one.
/// The plain settings are saved as elements named after the properties, followed by the trigger
/// and the rules flow; SelectedWorkflow and SelectedExecutionContainer hold the result of rule
/// matching for one batch.
/// </summary>
[Serializable]
public class BaseAccountSettings
{
    public BaseAccountSettings()
    {
        Id = Guid.NewGuid();
        Rulesflow = new Rulesflow();
        TriggerType = TriggerTypes.MinTimeModified;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public AccountTypes AccountType { get; set; }

    /// <summary>Folder accounts (file system, API) match files and folders, the others mails.</summary>
    public Applications Application => AccountType is AccountTypes.FileSystem or AccountTypes.Api ? Applications.Folder : Applications.Mail;

    /// <summary>Services that import this account: "HOST[index]", "HOST[ALL]", "HOST" or "[ALL]".</summary>
    public List<string> AssignedServices { get; set; } = new();
    public bool IsApiVisible { get; set; }

    /// <summary>The import folder, the Exchange/Graph server, or the folder of the PST files.</summary>
    public string HostName { get; set; }
    public string HostNameAlias { get; set; }
    public bool HostNameAliasActive { get; set; }
    public string Domain { get; set; }
    public string Proxy { get; set; }
    public bool IsEnableTls12 { get; set; }
    public int MaxImportsPerPolling { get; set; }

    // File system
    public StructureTypes StructureType { get; set; }
    public string FileNamePattern { get; set; } = ".*";
    public string ParentPathPattern { get; set; } = ".*";
    public bool ImportRecursive { get; set; }
    public FileImportSortTypes ImportSortType { get; set; }
    public bool PreventLockedFileCheck { get; set; }
    public bool PreventImpFile { get; set; }
    public bool PreventErrFile { get; set; }
    public bool RemoveEmptyParentFolder { get; set; }
    public string OrfMirrorFolder { get; set; }
    public string OrfMirrorFolderAlias { get; set; }
    public bool OrfMirrorFolderAliasActive { get; set; }
    public bool EnableFileIndexing { get; set; }
    public bool GenerateLastOrfOnAllFiles { get; set; }

    private TriggerTypes triggerType;

    /// <summary>Setting the type gives the account a trigger of that type unless it has one.</summary>
    public TriggerTypes TriggerType
    {
        get => triggerType;
        set
        {
            triggerType = value;
            Type type = value switch
            {
                TriggerTypes.MinTimeModified => typeof(TriggerDateModified),
                TriggerTypes.TriggerXml => typeof(TriggerFileXml),
                TriggerTypes.Script => typeof(TriggerScript),
                _ => typeof(TriggerFileSimple)
            };
            if (Trigger?.GetType() != type)
            {
                Trigger = (TriggerBase)Activator.CreateInstance(type);
            }
        }
    }

    public TriggerBase Trigger { get; set; }

    // Mail
    public List<MailAccountUser> MailAccountUsers { get; set; } = new();
    public ExchangeMailProtocols ExchangeMailProtocol { get; set; }
    public ExchangeAuthTypes ExchangeAuthType { get; set; }
    public MsGraphAuthTypes MsGraphAuthType { get; set; }
    public string MsGraphTenantId { get; set; }
    public string MsGraphClientId { get; set; }
    public string MsGraphClientSecret { get; set; }

    /// <summary>Mail folders to import ("a/b" paths); none means the inbox.</summary>
    public List<string> MailFolders { get; set; } = new();
    public List<MailFolderAlias> MailFolderAliases { get; set; } = new();
    public DateTime MaxDateReceived { get; set; } = DateTime.MinValue;

    /// <summary>Upper bound of the received date; a year after 2050 means none.</summary>
    public DateTime MaxDateReceivedTo { get; set; } = DateTime.MaxValue;
    public bool ImportUnreadOnly { get; set; }
    public bool IgnorePreviouslyProcessed { get; set; }
    public MailAttachmentTypes AttachmentType { get; set; }

    // PST
    public bool ImportAllMailFolders { get; set; }
    public bool ImportPstRecursive { get; set; }
    public bool ExtractContainerDataOnly { get; set; }

    public Guid StufImportSettingsId { get; set; }
    public SettingsProfile StufImportSettings => ProfilesCollection.StufImportSettingsProfiles?.FirstOrDefault(p => p.Id == StufImportSettingsId);

    public Rulesflow Rulesflow { get; set; }

    public Workflow SelectedWorkflow { get; set; }
    public ActivityContainer SelectedExecutionContainer { get; set; }

    public BaseAccountSettings Clone()
    {
        return ObjectCopier.Clone(this);
    }

    /// <summary>
    /// The mail folders the rules of the account's rules flow match on, each with the rule's name;
    /// enabledOnly leaves out disabled rules.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetStoredMailFolders(BaseAccountSettings account, bool enabledOnly)
    {
        foreach (var rule in account.Rulesflow.Activities.Where(p => p.ActivityType == ActivityTypes.ConditionNode).Select(p => p.ActivitySettings).OfType<RuleSettings>())
        {
            if (!enabledOnly || rule.Enabled)
            {
                foreach (var folder in MailFolderPatterns(rule.Pattern))
                {
                    yield return new KeyValuePair<string, string>(folder, rule.Name);
                }
            }
        }
    }

    private static IEnumerable<string> MailFolderPatterns(BasePattern pattern)
    {
        if (pattern == null)
        {
            return Enumerable.Empty<string>();
        }
        var own = pattern is RulePattern rp && rp.PatternType == RulePatternTypes.MailFolder && !string.IsNullOrWhiteSpace(rp.MatchObject) ? new[] { rp.MatchObject } : Array.Empty<string>();
        return own.Concat(pattern.Patterns.SelectMany(MailFolderPatterns));
    }

    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var res = new List<ValidateResult>();
        if (string.IsNullOrWhiteSpace(Name))
        {
            res.Add(new ValidateResult("The account has no name"));
        }
        if (AccountType != AccountTypes.Api && string.IsNullOrWhiteSpace(HostName))
        {
            res.Add(new ValidateResult("The account has no host or folder set"));
        }
        if (AccountType == AccountTypes.Exchange && !MailAccountUsers.Any())
        {
            res.Add(new ValidateResult("The account has no mailbox users"));
        }
        if (AccountType == AccountTypes.FileSystem && Trigger != null)
        {
            res.AddRange(Trigger.Validate());
        }
        res.AddRange(Rulesflow.Validate());
        foreach (var r in res)
        {
            r.ObjectId = Id;
            r.ObjectName = Name;
            r.ObjectTypeString = "Account";
        }
        return res;
    }

    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        var xe = xml.CreateElement(GetType().FullName);
        xe.SetAttribute("AssemblyQualifiedName", GetType().AssemblyQualifiedName);
        SettingsXml.Save(xml, xe, this);
        if (Trigger != null)
        {
            xe.AppendChild(Trigger.SaveToXml(xml));
        }
        xe.AppendChild(Rulesflow.SaveToXml(xml));
        return xe;
    }

    public virtual BaseAccountSettings LoadFromXml(XmlNode xnMain, bool optional)
    {
        SettingsXml.Load(xnMain, this, optional);
        var xnTrigger = xnMain.SelectSingleNode("Trigger");
        if (xnTrigger != null)
        {
            Trigger?.LoadFromXml(xnTrigger, optional);
        }
        Rulesflow.LoadFromXml(xnMain, optional);
        return this;
    }
}
