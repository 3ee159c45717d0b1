using CEScriptObjects;

/// <summary>
/// My sample overload of RulePattern
/// </summary>
public class SampleRulePattern : RulePatternScriptBase
{
    /// <summary>
    /// Returns true for every info, so this pattern matches all input.
    /// </summary>
    public override bool IsMatch(SCIImportInfo info)
    {
        // put custom RulePattern logic here
        return true;
    }
}
