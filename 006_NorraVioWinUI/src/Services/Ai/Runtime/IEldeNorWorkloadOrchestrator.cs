/*
 * Begins a workload of a given kind with a reason and returns it as an IDisposable scope;
 * ActiveWorkloadKind exposes the current kind.
 */
using System.Threading;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IEldeNorWorkloadOrchestrator
{
    EldeNorWorkloadKind ActiveWorkloadKind { get; }

    Task<IDisposable> BeginWorkloadAsync(EldeNorWorkloadKind kind, string reason, CancellationToken cancellationToken);
}
