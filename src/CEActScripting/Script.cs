using CEActScripting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScriptObjects;

namespace CEActScripting
{
    /// <summary>
    /// Runs a class of the project's script assembly on the batch: an ActivityScriptBase as a
    /// workflow step, an ActivityErrorScriptBase when a step failed.
    /// </summary>
    public class Script : ActivityBase
    {
        public Script(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        /// <summary>A script that returns false fails the step.</summary>
        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            var set = (ScriptSettings)settings;
            var script = ScriptTypes.Create<ActivityScriptBase>(set.ProjectId, set.ScriptClass, progress, processId, ct);
            if (!script.Execute(Batch(docProcess), Properties(set, docProcess, pop)))
            {
                throw new Exception("Script '" + set.ScriptClass + "' reported that it did not succeed");
            }
        }

        /// <summary>
        /// Runs the error script for the step source that failed with ex; its result tells whether
        /// the default error handling is to follow.
        /// </summary>
        public bool ExecuteError(IDocumentProcess docProcess, SettingsProfile settings, IActivityContainer source, Exception ex, bool isGlobalError, IFieldPopulator pop)
        {
            var set = (ScriptSettings)settings;
            var script = ScriptTypes.Create<ActivityErrorScriptBase>(set.ProjectId, set.ScriptClass, progress, processId, ct);
            return script.ExecuteOnError(Batch(docProcess), Properties(set, docProcess, pop), source?.Name, source?.SettingsName, ex, isGlobalError);
        }

        static SCProcess Batch(IDocumentProcess docProcess)
        {
            var batch = new SCProcess();
            batch.Initialize(docProcess);
            return batch;
        }

        static Dictionary<string, string> Properties(ScriptSettings settings, IDocumentProcess docProcess, IFieldPopulator pop)
        {
            return settings.Properties.ToDictionary(p => p.Name, p => pop == null ? p.Value : pop.ConvertText(p.Value ?? "", docProcess));
        }
    }
}
