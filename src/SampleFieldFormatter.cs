using CEScriptObjects;

/// <summary>
/// My sample overload of FieldFormatter
/// </summary>
public class SampleFieldFormatter : FieldFormatterScriptBase
{
    
    public override FieldFormatterResult FormatField(string value)
    {
        // put some custom formatting logic here
        FieldFormatterResult result = new FieldFormatterResult();
        // Passes the value through unchanged; other result members keep their defaults.
        result.FormattedValue = value;

        return result;
    }
}
