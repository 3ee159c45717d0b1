// Stand-in: Removing duplicate information needs the duplicate information engine, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActDuplicateRemoval
{
    public class DuplicateRemover : IActivity
    {
        readonly StandIn standIn;

        public DuplicateRemover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the duplicate information engine");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
