/*
 * Decides which single interrupted operation startup should report, using the bootstrap store's
 * onboarding session and recovery journal. A resumable onboarding session takes precedence over
 * all journal entries. Otherwise only the first pending entry is classified by its operation kind.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Startup;

public sealed class StartupRecoveryService : IStartupRecoveryService
{
    private readonly IApplicationBootstrapStore _store;
    private readonly IMachineAiConfigurationService _machineAi;

    public StartupRecoveryService(
        IApplicationBootstrapStore store,
        IMachineAiConfigurationService machineAi)
    {
        _store = store;
        _machineAi = machineAi;
    }

    public StartupRecoveryState GetState()
    {
        if (_store.GetResumableOnboardingSession() is not null)
        {
            return StartupRecoveryState.InterruptedOnboarding;
        }

        var entries = _store.GetPendingRecoveryEntries();
        // Only the first entry, in the order the store returns them, decides the result. Later
        // entries are not examined.
        var entry = entries.FirstOrDefault();
        if (entry is null)
        {
            return StartupRecoveryState.None;
        }

        // This case clears the store's Installation entries, so GetState is not read-only. The
        // kind comparison here ignores case but does not trim.
        if (entry.OperationKind.Equals("Installation", StringComparison.OrdinalIgnoreCase) &&
            _machineAi.IsInitialized &&
            _machineAi.Current.HasCompletedSetup())
        {
            // The machine configuration already recorded completion. The stale
            // journal entry is therefore not a recoverable error.
            _store.CompleteRecoveryEntries("Installation");
            return StartupRecoveryState.None;
        }

        // Kinds are trimmed and lower-cased before matching, so " Download " gives
        // InterruptedDownload. Any unrecognized kind is treated as an interrupted installation.
        return entry.OperationKind.Trim().ToLowerInvariant() switch
        {
            "download" => StartupRecoveryState.InterruptedDownload,
            "installation" => StartupRecoveryState.InterruptedInstallation,
            "applicationupdate" => StartupRecoveryState.InterruptedUpdate,
            "database" => StartupRecoveryState.DatabaseRecoveryRequired,
            "entitlement" => StartupRecoveryState.EntitlementRecoveryRequired,
            _ => StartupRecoveryState.InterruptedInstallation
        };
    }
}
