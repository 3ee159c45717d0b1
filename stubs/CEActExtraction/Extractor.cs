// Stand-in: Extracting fields from documents needs the extraction engines, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActExtraction
{
    public class Extractor : IActivity
    {
        readonly StandIn standIn;

        public Extractor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the extraction engines");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
