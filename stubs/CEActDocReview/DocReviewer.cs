// Stand-in: Reviewing documents needs the document review host, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActDocReview
{
    public class DocReviewer : IActivity
    {
        public static event Func<List<SettingsProfile>> GetRecognitionSettings;

        readonly StandIn standIn;

        public DocReviewer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the document review host");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
