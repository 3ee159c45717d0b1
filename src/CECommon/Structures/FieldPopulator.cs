using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>
/// Fills the placeholders of a configured text or path from a batch: "$(Info.Subject)" is the
/// value found by following the property path from the batch (e.g. "$(Info.Children.Count)"),
/// "{CEErrorMessage}" the messages of the errors the batch holds. A path that does not exist is
/// left as written; a null value gives an empty text.
/// </summary>
public class FieldPopulator : IFieldPopulator
{
    private static readonly Regex PathPattern = new(@"\$\(([^()]+)\)");

    public string ConvertText(string value, IDocumentProcess docProcess)
    {
        return Convert(value, docProcess, s => s);
    }

    /// <summary>As ConvertText; characters a file or folder name cannot hold are removed from the filled-in values.</summary>
    public string ConvertPath(string value, IDocumentProcess docProcess)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return Convert(value, docProcess, s => new string(s.Where(c => !invalid.Contains(c)).ToArray()));
    }

    private static string Convert(string value, IDocumentProcess docProcess, Func<string, string> clean)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        if (value.Contains("{CEErrorMessage}"))
        {
            value = value.Replace("{CEErrorMessage}", clean(GetErrorMessage(docProcess)));
        }
        return PathPattern.Replace(value, m => TryResolve(docProcess, m.Groups[1].Value.Trim(), out var resolved) ? clean(resolved) : m.Value);
    }

    private static string GetErrorMessage(IDocumentProcess docProcess)
    {
        if (!TryGet(docProcess, "Exceptions", out var exceptions) || exceptions is not IEnumerable list)
        {
            return "";
        }
        return string.Join(Environment.NewLine, list.OfType<ProcessException>()
            .Where(p => p.Exception != null)
            .Select(p => string.IsNullOrWhiteSpace(p.Activity?.Name) ? p.Exception.Message : $"{p.Activity.Name}: {p.Exception.Message}"));
    }

    private static bool TryResolve(object source, string path, out string value)
    {
        value = null;
        object current = source;
        foreach (var name in path.Split('.'))
        {
            if (current == null)
            {
                value = "";
                return true;
            }
            if (!TryGet(current, name.Trim(), out current))
            {
                return false;
            }
        }
        value = current?.ToString() ?? "";
        return true;
    }

    private static bool TryGet(object source, string name, out object value)
    {
        value = null;
        if (source == null)
        {
            return false;
        }
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var type = source.GetType();
        var property = type.GetProperties(flags).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.GetIndexParameters().Length == 0);
        if (property != null)
        {
            value = property.GetValue(source);
            return true;
        }
        var field = type.GetField(name, flags);
        if (field != null)
        {
            value = field.GetValue(source);
            return true;
        }
        return false;
    }
}
