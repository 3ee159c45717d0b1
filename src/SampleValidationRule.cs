/*
 * Validation rule that returns a new default ValidationRuleResult, ignoring the document and the
 * extraction result.
 */
using CEScriptObjects;

public class SampleValidationRule : ValidationRuleScriptBase
{
    public override ValidationRuleResult Validate(SCDocument doc, SCExtractionResult result)
    {
        return new ValidationRuleResult();
    }
}
