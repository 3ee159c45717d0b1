using System.Collections.Generic;
using CEScriptObjects;

/// <summary>
/// My sample overload of Classification
/// </summary>
public class SampleClassification : ClassificationScriptBase
{
    /// <summary>
    /// Returns the same two type names for every document.
    /// </summary>
    public override List<string> Classify(SCDocument document, List<string> documentTypes)
    {
        // return the classification results
        return new List<string>() { "type2", "type3" };
    }
}
