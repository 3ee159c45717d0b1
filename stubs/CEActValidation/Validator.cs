// Stand-in: Validating the extracted fields needs the validation host, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActValidation
{
    public class Validator : IActivity
    {
        public static event Func<List<SettingsProfile>> GetRecognitionSettings;

        readonly StandIn standIn;

        public Validator(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the validation host");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
