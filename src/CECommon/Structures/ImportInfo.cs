/*
 * Plain data objects that carry what an import collected. ImportInfo gathers the file, mail and
 * document-property values of one imported object, its documents and the rule steps checked
 * against it. ImportField, ApiImportField and CEFileInfo carry name/value pairs, API field names
 * and found file details. Apart from ApiImportField, which writes and reads its own element, these
 * types hold no logic beyond a few derived properties.
 */
using System.Xml;
using System.Xml.Serialization;
using Aspose.Email;
using CECommon.Interfaces;
using Newtonsoft.Json;

namespace CECommon.Structures;

/// <summary>
/// What is known about one imported object (mail, file, folder, PST, trigger) before and during
/// rule matching; Children are its documents.
/// </summary>
public class ImportInfo : IImportInfo
{
    /// <summary>
    /// Leaves ObjectType at the enum's default value.
    /// </summary>
    public ImportInfo()
    {
    }

    public ImportInfo(ImportObjectTypes objectType)
    {
        ObjectType = objectType;
    }

    public ImportObjectTypes ObjectType { get; set; }
    public List<WorkflowDocument> Children { get; set; } = new();
    /// <summary>
    /// Unlike Children and RootAttachmentNames, this list starts as null, so code that adds to it
    /// must create it first.
    /// </summary>
    public List<ImportField> ImportFields { get; set; }
    public List<string> RootAttachmentNames { get; set; } = new();

    public string FileName { get; set; }
    public string FileNameFull { get; set; }
    public string FolderName { get; set; }
    public string FolderNameFull { get; set; }
    public string ParentFolder { get; set; }
    public string MessageFileNameFull { get; set; }
    public string PstFileNameFull { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateModified { get; set; }
    public DateTime DateReceived { get; set; }
    public long Size { get; set; }
    public string SizeString { get; set; }

    public string MessageID { get; set; }
    public string UniqueUri { get; set; }
    public string ParentMailFolder { get; set; }
    public string User { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public string Cc { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string BodyHtml { get; set; }
    public MailPriority Priority { get; set; }

    /// <summary>
    /// CurrentMailMessage and MatchedContainer are left out of XML and JSON output, so they are
    /// null after a round trip through either.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public MailMessage CurrentMailMessage { get; set; }

    public string PropAuthor { get; set; }
    public string PropTitle { get; set; }
    public string PropLastSavedBy { get; set; }
    public DateTime? PropDateCreated { get; set; }
    public DateTime? PropDateLastSaved { get; set; }
    public Guid? PropGuid { get; set; }
    public bool NeedsReindexing { get; set; }

    public int TotalFolderCount { get; set; }
    public int TotalMessageCount { get; set; }
    public int TotalMessageErrorCount { get; set; }
    public int TotalAttachmentCount { get; set; }

    [XmlIgnore, JsonIgnore]
    public IActivityContainer MatchedContainer { get; set; }

    /// <summary>
    /// Holds every checked step, matched or not. RulesString keeps only those with IsMatched and
    /// gives "" while the list is null.
    /// </summary>
    public List<StatsRuleStep> MatchedRules { get; set; }

    /// <summary>Names of the rules that matched, e.g. "Invoices; Orders".</summary>
    public string RulesString => MatchedRules == null ? "" : string.Join("; ", MatchedRules.Where(p => p.IsMatched).Select(p => p.RuleName));
}

/// <summary>A name/value pair delivered with an import (trigger XML, script import, API).</summary>
public class ImportField
{
    public ImportField()
    {
    }

    public ImportField(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}

/// <summary>A field that an import through the API may set for a workflow.</summary>
public class ApiImportField
{
    public string Name { get; set; }

    /// <summary>
    /// A null Name writes an empty element, which LoadFromXml reads back as "".
    /// </summary>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        var xn = xml.CreateElement("ApiImportField");
        var xnName = xml.CreateElement("Name");
        xnName.InnerText = Name;
        xn.AppendChild(xnName);
        return xn;
    }

    public ApiImportField LoadFromXml(XmlNode xnMain, bool optional)
    {
        // With optional false a missing Name element throws, and with true it gives "".
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        return this;
    }
}

/// <summary>A file or folder found by a handler.</summary>
public class CEFileInfo
{
    public CEFileInfo(string fullName)
    {
        FullName = fullName;
    }

    public string FullName { get; set; }
    /// <summary>
    /// Worked out on each read, so it follows changes to FullName: "/in/a.pdf" gives "a.pdf", and a
    /// path ending in a separator gives "".
    /// </summary>
    public string Name => Path.GetFileName(FullName);
    public DateTime DateCreated { get; set; }
    public DateTime DateModified { get; set; }
    public long Size { get; set; }
}
