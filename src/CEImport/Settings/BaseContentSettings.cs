using CECommon;
using CECommon.Structures;

namespace CEImport.Settings;

/// <summary>
/// Content settings of a workflow (its first activity, list ContentSettingsProfiles): which parts
/// of an imported mail or file become documents and how.
/// </summary>
[Serializable]
public class BaseContentSettings : SettingsProfile
{
    public MailImportHandling MailImportHandling { get; set; }
    public MailImportContentStructures ImportContentStructure { get; set; }
    public MailAttachmentTypes ImportAttachmentType { get; set; }
    public EmbeddedMessageHandling EmbeddedMessageHandling { get; set; }
    public ZipFileHandling ZipFileHandling { get; set; }
    public MessageSaveFormats MessageSaveFormat { get; set; }
    public UserFileNameContentTypes UserFileNameContentType { get; set; }
    public bool ImportMessageFile { get; set; }
    public bool GenerateBodyInSeparateProcess { get; set; }
    public bool BodyWithMessageHeader { get; set; }

    /// <summary>Extensions (without dot) imported as documents; none means every format.</summary>
    public List<string> ValidFileFormats { get; set; } = new();

    /// <summary>Extensions left out of the batch altogether.</summary>
    public List<string> IgnoredFileFormats { get; set; } = new();

    /// <summary>What happens to a document whose format is not valid.</summary>
    public UnsupportedContentLogics UnsupportedContentLogic { get; set; }

    /// <summary>Spellings of one format, so "scan.jpeg" counts as "jpg" when only that is listed.</summary>
    private static readonly string[][] Aliases = { new[] { "jpg", "jpeg", "jpe" }, new[] { "tif", "tiff" }, new[] { "html", "htm" } };

    private static string Extension(string fileName) => Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();

    private static bool Listed(List<string> formats, string extension) => formats.Any(p => p.Trim().TrimStart('.').Equals(extension, StringComparison.OrdinalIgnoreCase));

    /// <summary>The listed valid spelling of the file's format, or null.</summary>
    private string ValidSpelling(string fileName)
    {
        var ext = Extension(fileName);
        return new[] { ext }.Concat(Aliases.FirstOrDefault(p => p.Contains(ext)) ?? Array.Empty<string>()).FirstOrDefault(p => Listed(ValidFileFormats, p));
    }

    public bool IsIgnoredFileFormat(string fileName) => Listed(IgnoredFileFormats, Extension(fileName));

    public bool IsValidContent(string fileName) => !ValidFileFormats.Any() || ValidSpelling(fileName) != null;

    /// <summary>The path with its extension spelled as listed among the valid formats (unchanged otherwise).</summary>
    public string ReplaceExtension(string path)
    {
        var valid = ValidSpelling(path);
        return valid == null || valid == Extension(path) ? path : Path.ChangeExtension(path, valid);
    }
}
