using System.ComponentModel;

namespace CECommon.Structures;

/// <summary>Archive formats; the description is the file extension without the dot.</summary>
public enum ZipFileFormats
{
    [Description("zip")] Zip,
    [Description("7z")] SevenZip,
    [Description("rar")] Rar
}

/// <summary>File formats (upper-case extension) for which an index (.orf) file is written.</summary>
public enum SupportedFileFormatsOrf
{
    PDF,
    TIF,
    JPG,
    PNG,
    BMP
}

/// <summary>What the match object of a pattern is.</summary>
public enum MatchObjectTypes
{
    Text,
    Regex,
    Dictionary
}

/// <summary>How a pattern compares a value with its match object.</summary>
public enum MatchComparators
{
    Equal,
    NotEqual,
    Contains,
    NotContains,
    StartsWith,
    EndsWith
}

/// <summary>The recognition engine an OCR result comes from.</summary>
public enum RecogResultTypes
{
    Abbyy,
    AdvancedOcr
}

public static class ExtractionTypes
{
    /// <summary>A word list a pattern can match against.</summary>
    public class Dictionary
    {
        public List<string> Entries { get; set; } = new();
    }
}
