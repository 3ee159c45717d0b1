// Stand-in: rule extraction runs the extraction engines of a pool, which cannot be had on this
// machine. The step only logs and passes the batch on unchanged, so the split and merge steps
// meant to wrap each engine run are not called.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActRecognition
{
    public class EnginePoolProcessor : IActivity
    {
        readonly StandIn standIn;

        public EnginePoolProcessor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct, Action<WorkflowDocument> splitAction, Action<WorkflowDocument> mergeAction)
        {
            standIn = new StandIn(progress, processId, "The extraction engine pool");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
