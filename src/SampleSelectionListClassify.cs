using CEScriptObjects;

/// <summary>
/// My sample overload of SelectionList for Classification
/// </summary>
public class SampleSelectionListClassify : SelectionListScriptBase
{
    /// <summary>
    /// The empty body leaves both the document and the result unchanged.
    /// </summary>
    public override void Document_AfterClassify(SCDocument document, SCSelectionListResult result)
    {

    }
}
