using CECommon;

namespace CEActScripting.Settings
{
    /// <summary>
    /// A script step: the class of the project's script solution to run and the properties handed
    /// to it (values may hold field placeholders).
    /// </summary>
    public class ScriptSettings : SettingsProfile
    {
        public string ScriptClass { get; set; }
        public List<ScriptProperty> Properties { get; set; } = new List<ScriptProperty>();
    }

    /// <summary>The workflow's error script (an ActivityErrorScriptBase class).</summary>
    public class ScriptErrorSettings : ScriptSettings
    {
    }

    public class ScriptProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
