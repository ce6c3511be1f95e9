/*
 * Checks for a saved verification that matches the current vision configuration, runs a new
 * verification asynchronously, or clears the saved one.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalVisionRuntimeVerificationService
{
    bool TryGetVerifiedResultForCurrentConfiguration(out LocalRuntimeVerificationRecord? record);

    Task<LocalRuntimeVerificationRecord> VerifyAsync(CancellationToken cancellationToken = default);

    void ClearSavedVerification();
}
