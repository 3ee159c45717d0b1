// Stand-in: Printing barcode annotations onto the pages needs the annotation engine, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActAnnotations
{
    public class AnnotationBarcodePrinter : IActivity
    {
        readonly StandIn standIn;

        public AnnotationBarcodePrinter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the annotation engine");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
