/*
 * A workload status contract: Publish sends a status, CurrentStatus reads it back, and
 * StatusChanged notifies subscribers.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IEldeNorWorkloadStatusService
{
    event EventHandler<EldeNorWorkloadStatus>? StatusChanged;

    EldeNorWorkloadStatus CurrentStatus { get; }

    void Publish(EldeNorWorkloadStatus status);
}
