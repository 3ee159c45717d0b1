using System.IO;
using CEScriptObjects;

/// <summary>
/// My sample overload of Conversion
/// </summary>
public class SampleConversion : ConversionScriptBase
{

    public override string ConvertFile(string fileName, string newFileName)
    {
        // do any custom image conversions here
        File.Copy(fileName, newFileName);

        // Returns the extension with its dot, e.g. ".tif", or an empty string if there is none.
        return Path.GetExtension(newFileName);
    }
}
