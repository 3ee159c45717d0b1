// Stand-in helper shared (as a linked file) by the activity stand-ins in stubs/: the engine or host
// behind these activities cannot be had here, so a step only reports itself and passes the batch
// on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEStandIns
{
    internal sealed class StandIn
    {
        readonly IProgress<ProgressMessage> progress;
        readonly int processId;
        readonly string engine;

        public StandIn(IProgress<ProgressMessage> progress, int processId, string engine)
        {
            this.progress = progress;
            this.processId = processId;
            this.engine = engine;
        }

        public void Pass(IDocumentProcess docProcess, SettingsProfile settings)
        {
            progress?.Report(new ProgressMessage($"{engine} is not available on this machine; profile '{settings?.Name}' leaves the batch unchanged", processId, ProgressTypes.Warning));
        }
    }
}
