/*
 * Scans for modules asynchronously and returns a read-only list of scan results.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiModuleScannerService
{
    Task<IReadOnlyList<AiModuleScanResult>> ScanAsync(CancellationToken cancellationToken = default);
}
