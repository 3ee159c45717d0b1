using System.Xml.Serialization;
using Newtonsoft.Json;

namespace CECommon.Structures;

/// <summary>A user (mailbox login) of a mail account.</summary>
public class MailAccountUser
{
    public bool Enabled { get; set; } = true;
    public string Description { get; set; }
    public string UserName { get; set; }
    public string PassWord { get; set; }
    public string Mailbox { get; set; }
    public bool IsWindowsAuthentication { get; set; }
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }

    /// <summary>Outcome of the last test connection.</summary>
    public string TestResult { get; set; }

    /// <summary>The mailbox, or the user name when no mailbox is set.</summary>
    [XmlIgnore, JsonIgnore]
    public string MailboxFilled
    {
        get => string.IsNullOrWhiteSpace(Mailbox) ? UserName : Mailbox;
        set => Mailbox = value;
    }

    /// <summary>The description, or the user name when no description is set.</summary>
    public string DescriptionFilled => string.IsNullOrWhiteSpace(Description) ? UserName : Description;
}

/// <summary>A mail folder with its subfolders.</summary>
public class MailFolder
{
    /// <summary>Stands for the mailbox's default (inbox) folder.</summary>
    public const string DefaultFolder = "<Default>";

    /// <summary>Stands for a '/' inside a folder name, which would otherwise split the path.</summary>
    private const string SlashReplacement = "§§§";

    public MailFolder(string name, string folderUri)
    {
        Name = name;
        FolderUri = folderUri;
    }

    public string Name { get; set; }
    public string FolderUri { get; set; }
    public List<MailFolder> SubFolders { get; set; } = new();

    /// <summary>The name as shown in the mailbox.</summary>
    public string NameUnfiltered => Name?.Replace(SlashReplacement, "/");

    /// <summary>Paths of this folder and of every folder below it, e.g. "Inbox", "Inbox/Done".</summary>
    public List<string> FullPathString(string parentPath)
    {
        var path = string.IsNullOrEmpty(parentPath) ? Name : parentPath + "/" + Name;
        var paths = new List<string> { path };
        foreach (var folder in SubFolders)
        {
            paths.AddRange(folder.FullPathString(path));
        }
        return paths;
    }
}

/// <summary>Names under which one mail folder may exist, e.g. "Done" and "Erledigt".</summary>
public class MailFolderAlias
{
    public List<string> Aliases { get; set; } = new();
}
