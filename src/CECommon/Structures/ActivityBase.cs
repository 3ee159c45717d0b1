using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>
/// A workflow activity as ActivityContainer creates it: the progress sink, process id and
/// cancellation token it reports and stops with.
/// </summary>
public abstract class ActivityBase : IActivity
{
    protected readonly IProgress<ProgressMessage> progress;
    protected readonly int processId;
    protected readonly CancellationToken ct;

    protected ActivityBase(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    public abstract void Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);
}
