/*
 * Collects a summary of the local hardware asynchronously; the caller may cancel it.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalHardwareSummaryService
{
    Task<LocalHardwareSummary> GetSummaryAsync(CancellationToken ct = default);
}
