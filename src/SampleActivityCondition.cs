using CEScriptObjects;

/// <summary>
/// The result never depends on the document, so every document passes.
/// </summary>
public class SampleActivityCondition : ActivityConditionScriptBase
{
    public override bool CanExecuteDocument(SCDocument document)
    {
        // always allow the step to be executed for this document
        return true;
    }
}
