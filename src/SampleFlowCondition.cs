using CEScriptObjects;

/// <summary>
/// My sample overload of FlowCondition
/// </summary>
public class SampleFlowCondition : FlowConditionScriptBase
{
    /// <summary>
    /// Every batch passes this condition.
    /// </summary>
    public override bool CanExecuteActivity(SCProcess batch)
    {
        // always allow the step to be executed
        return true;
    }
}
