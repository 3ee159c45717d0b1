// Stand-in: Removing documents and pages needs the removal engine, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActRemoval
{
    public class Remover : IActivity
    {
        readonly StandIn standIn;

        public Remover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the removal engine");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
