using CEScriptObjects;

/// <summary>
/// My sample overload of Extraction
/// </summary>
public class SampleExtraction : ExtractionScriptBase
{
    /// <summary>
    /// The empty body leaves the extracted fields unchanged.
    /// </summary>
    public override void Document_AfterExtract(SCDocument document)
    {
        // do any custom processing on the extracted fields
    }
}
