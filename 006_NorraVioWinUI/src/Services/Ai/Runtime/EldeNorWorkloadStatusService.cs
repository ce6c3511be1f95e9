/*
 * Stores the latest eldeNor workload status and notifies subscribers. Publish swaps the status
 * under a lock and raises StatusChanged after releasing it, so handlers run without the lock held.
 * Before the first Publish, readers see an inactive None status.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class EldeNorWorkloadStatusService : IEldeNorWorkloadStatusService
{
    private readonly object _gate = new();
    private EldeNorWorkloadStatus _currentStatus = new()
    {
        ActiveKind = EldeNorWorkloadKind.None,
        Message = "No eldeNor workload is active."
    };

    public event EventHandler<EldeNorWorkloadStatus>? StatusChanged;

    public EldeNorWorkloadStatus CurrentStatus
    {
        get
        {
            lock (_gate)
            {
                return _currentStatus;
            }
        }
    }

    public void Publish(EldeNorWorkloadStatus status)
    {
        lock (_gate)
        {
            _currentStatus = status;
        }

        StatusChanged?.Invoke(this, status);
    }
}
