// Stand-in: Selecting zones on the pages needs the zone selection host, which cannot be had on this machine; the step only logs and passes the
// batch on unchanged.
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEStandIns;

namespace CEActZoneSelection
{
    public class ZoneSelector : IActivity
    {
        public static event Func<List<SettingsProfile>> GetRecognitionSettings;

        readonly StandIn standIn;

        public ZoneSelector(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            standIn = new StandIn(progress, processId, "the zone selection host");
        }

        public void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            standIn.Pass(docProcess, settings);
        }
    }
}
