using System;
using CECommon;

namespace CEScriptObjects
{
    /// <summary>
    /// Base of a plugin activity. The service wires its loggers, path and text conversion and
    /// cancellation, then runs Execute on the batch with the step's settings profile.
    /// </summary>
    public abstract class ActivityPluginBase : ScriptBase
    {
        public SCProcess Batch { get; set; }
        public Func<string, string> GetValueAsPath { get; set; }
        public Func<string, string> GetValueAsText { get; set; }

        public abstract bool Execute(SCProcess batch, SettingsProfile settings);
    }
}
