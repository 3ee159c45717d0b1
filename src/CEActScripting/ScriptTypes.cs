using CECommon.Structures;
using CEScriptObjects;

namespace CEActScripting
{
    /// <summary>
    /// Creates a class of a project's script assembly (already loaded into the app domain; its name
    /// holds the project id), wired to the batch's log and cancellation.
    /// </summary>
    internal static class ScriptTypes
    {
        public static T Create<T>(Guid projectId, string className, IProgress<ProgressMessage> progress, int processId, CancellationToken ct) where T : ScriptBase
        {
            var dll = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString()))
                ?? throw new Exception("Scripting assembly was not loaded");
            var type = dll.ExportedTypes.FirstOrDefault(p => p.Name.Equals(className, StringComparison.InvariantCultureIgnoreCase))
                ?? throw new Exception("Script '" + className + "' has no corresponding class in scripting solution");
            var script = (T)Activator.CreateInstance(type);
            script.LogInfo = s => progress?.Report(new ProgressMessage(s, processId, ProgressTypes.Debug));
            script.LogMsg = s => progress?.Report(new ProgressMessage(s, processId));
            script.CancellationToken = ct;
            return script;
        }
    }
}
