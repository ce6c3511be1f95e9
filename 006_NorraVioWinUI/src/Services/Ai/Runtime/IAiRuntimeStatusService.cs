/*
 * A runtime status contract: Publish sends a status, CurrentStatus reads it back, and
 * StatusChanged notifies subscribers.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiRuntimeStatusService
{
    event EventHandler<AiRuntimeStatusUpdate>? StatusChanged;

    AiRuntimeStatusUpdate CurrentStatus { get; }

    void Publish(AiRuntimeStatusUpdate status);
}
