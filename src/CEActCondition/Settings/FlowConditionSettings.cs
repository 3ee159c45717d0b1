using CECommon;

namespace CEActCondition.Settings
{
    /// <summary>
    /// The routes of a flow condition, tested in order; the first that holds decides the next step.
    /// </summary>
    public class FlowConditionSettings : SettingsProfile
    {
        public List<FlowConditionRoute> Routes { get; set; } = new List<FlowConditionRoute>();
    }

    /// <summary>
    /// A route to the step TargetId. It holds when its FlowConditionScriptBase class (ScriptClass)
    /// allows it, or else when Text (with field placeholders filled) matches the regular expression
    /// Pattern; a route with neither always holds.
    /// </summary>
    public class FlowConditionRoute
    {
        public string Name { get; set; }
        public Guid TargetId { get; set; }
        public string ScriptClass { get; set; }
        public string Text { get; set; }
        public string Pattern { get; set; }
    }
}
