/*
 * Picks the next workflow step for a batch by testing the routes of a RoutingSettings profile in
 * list order. The target of the first route that matches is stored as the batch's next activity.
 */
using System.Text.RegularExpressions;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActRouting
{
    /// <summary>
    /// Sends the batch on to the target step of the first route that holds. A batch that no route
    /// takes fails the step.
    /// </summary>
    public class Router : ActivityBase
    {
        public static event Func<string, SettingsProfile> GetRecognitionSettings;

        public Router(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop)
        {
            foreach (var route in ((RoutingSettings)settings).Routes)
            {
                ct.ThrowIfCancellationRequested();
                // Without a field populator the raw Text is tested; a null Text becomes an empty
                // string either way.
                var text = pop == null ? route.Text ?? "" : pop.ConvertText(route.Text ?? "", docProcess);
                // An empty Pattern matches anything, so such a route acts as a catch-all and no
                // route after it is reached.
                if (string.IsNullOrEmpty(route.Pattern) || Regex.IsMatch(text, route.Pattern, RegexOptions.IgnoreCase))
                {
                    progress?.Report(new ProgressMessage("Batch routed by route '" + route.Name + "'", processId));
                    docProcess.NextActivityId = route.TargetId;
                    return;
                }
            }
            throw new Exception("Routing profile '" + settings.Name + "' has no route for this batch");
        }
    }
}
