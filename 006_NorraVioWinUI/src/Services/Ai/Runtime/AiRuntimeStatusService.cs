/*
 * Holds the latest AI runtime status, starting from an "unknown" placeholder, and notifies
 * subscribers. Publish stamps each update, fills in the model file name, swaps the update in under
 * a lock and then raises StatusChanged on the publishing thread. CurrentStatus reads the same
 * reference under that lock.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRuntimeStatusService : IAiRuntimeStatusService
{
    private readonly object _gate = new();
    private AiRuntimeStatusUpdate _currentStatus = new()
    {
        ProviderName = "AI",
        Phase = AiRuntimePhase.Unknown,
        Message = "AI status is unknown."
        };

    public event EventHandler<AiRuntimeStatusUpdate>? StatusChanged;

    public AiRuntimeStatusUpdate CurrentStatus
    {
        get
        {
            lock (_gate)
            {
                return _currentStatus;
            }
        }
    }

    public void Publish(AiRuntimeStatusUpdate status)
    {
        // The passed object itself is modified and stored by reference, so any later changes by
        // the caller show up in CurrentStatus.
        status.TimestampUtc = DateTimeOffset.UtcNow;
        // A file name is derived only when none was given, so ModelPath models\a.gguf yields
        // "a.gguf".
        if (string.IsNullOrWhiteSpace(status.ModelFileName) && !string.IsNullOrWhiteSpace(status.ModelPath))
        {
            status.ModelFileName = Path.GetFileName(status.ModelPath);
        }

        lock (_gate)
        {
            _currentStatus = status;
        }

        // The event is raised after the lock is released, so handlers never run while the gate is
        // held.
        StatusChanged?.Invoke(this, status);
    }
}
