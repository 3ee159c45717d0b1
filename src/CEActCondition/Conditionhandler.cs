/*
 * Picks the next step of a flow. The routes of a FlowConditionSettings are tested in list order,
 * and the TargetId of the first one that holds is returned, so a route is reached only when every
 * earlier one failed. A route is decided by its script class when one is named, otherwise by
 * matching its filled-in text against its pattern.
 */
using System.Text.RegularExpressions;
using CEActCondition.Settings;
using CEActScripting;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScriptObjects;

namespace CEActCondition
{
    /// <summary>Decides which route of a flow condition the batch takes.</summary>
    public class Conditionhandler
    {
        readonly IProgress<ProgressMessage> progress;
        readonly int processId;
        readonly CancellationToken ct;

        public Conditionhandler(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>Returns the target step of the first route that holds, or an empty Guid when none does.</summary>
        public Guid Execute(IDocumentProcess docProcess, FlowConditionSettings settings, IFieldPopulator pop)
        {
            foreach (var route in settings.Routes)
            {
                ct.ThrowIfCancellationRequested();
                if (Holds(route, docProcess, settings.ProjectId, pop))
                {
                    progress?.Report(new ProgressMessage("Condition route taken: " + route.Name, processId));
                    return route.TargetId;
                }
            }
            // No route held, or the list was empty: the caller gets Guid.Empty.
            return default;
        }

        bool Holds(FlowConditionRoute route, IDocumentProcess docProcess, Guid projectId, IFieldPopulator pop)
        {
            // A named script class outranks the pattern, so a route with both never tests its
            // pattern.
            if (!string.IsNullOrWhiteSpace(route.ScriptClass))
            {
                var batch = new SCProcess();
                batch.Initialize(docProcess);
                return ScriptTypes.Create<FlowConditionScriptBase>(projectId, route.ScriptClass, progress, processId, ct).CanExecuteActivity(batch);
            }
            if (!string.IsNullOrEmpty(route.Pattern))
            {
                var text = pop == null ? route.Text ?? "" : pop.ConvertText(route.Text ?? "", docProcess);
                // IsMatch finds the pattern anywhere unless it is anchored: the pattern "inv"
                // holds for the text "Invoice 12".
                return Regex.IsMatch(text, route.Pattern, RegexOptions.IgnoreCase);
            }
            // A route with neither script nor pattern is a catch-all, so any routes after it are
            // never tested.
            return true;
        }
    }
}
