using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILlamaCppRuntimeService
{
    Task<LlamaCppRuntimeStatus> GetStatusAsync();
    Task<IReadOnlyList<LlamaCppDeviceInfo>> DetectDevicesAsync(LlamaCppSettings settings, CancellationToken ct);
    Task<LlamaCppRuntimeCheckResult> ValidateConfigurationAsync(LlamaCppSettings settings);
    Task<LlamaCppRuntimeStartResult> StartAsync(LlamaCppModelProfile profile, CancellationToken ct, string operationId = null);
    Task<LlamaCppRuntimeStartResult> StartAsync(ResolvedAiLaunchPlan launchPlan, LlamaCppModelProfile profile, CancellationToken ct, string operationId = null);
    void SetActiveOcrDiagnosticRequest(string requestId);
    Task StopAsync(CancellationToken ct);
    Task RestartAsync(LlamaCppModelProfile profile, CancellationToken ct);
    Task<bool> IsHealthyAsync(CancellationToken ct);

    /// <summary>
    /// Runtime truth reconciliation: verifies the process and caches the app
    /// actually owns before trusting status, then stops untracked local llama-server
    /// processes for the local provider. Safe to call on every status read.
    /// </summary>
    Task ReconcileOwnershipAsync()
        => Task.CompletedTask;

    /// <summary>
    /// Marks a cooperative runtime request as in progress after app-owned identity
    /// validation. Returns an empty runtime instance when that proof is unavailable,
    /// which lets callers fail closed without disabling their own safety checks.
    /// </summary>
    Task<string> BeginGenerationAsync(string requestId)
        => Task.FromResult(string.Empty);

    /// <summary>
    /// Marks a cooperative runtime request as in progress and binds it to the
    /// exact llama-server process/model pair it is about to use. Callers must
    /// verify the returned instance after the HTTP response is accepted; an empty
    /// string proves the runtime changed before capabilities were bound.
    /// </summary>
    Task<string> BeginGenerationAsync(
        string requestId,
        int? expectedProcessId,
        string expectedModelPath)
    {
        // The default ignores the expected process and model, so no binding takes place unless an
        // implementation overrides it.
        return BeginGenerationAsync(requestId);
    }
    Task EndGenerationAsync(string requestId)
        => Task.CompletedTask;

    /// <summary>
    /// Cooperatively cancels an in-flight runtime chat request and reclaims the
    /// shared llama-server when a stall or explicit user stop proves the active
    /// request cannot be trusted for later requests.
    /// </summary>
    async Task<bool> RecoverGenerationAsync(
        string requestId,
        string reason,
        bool intentionalUserStop,
        string expectedRuntimeInstanceId = "")
    {
        // The default ignores the request id and reason and stops the whole runtime; recovery
        // counts as successful only when no owned process remains afterwards.
        await StopAsync(CancellationToken.None);
        var status = await GetStatusAsync();
        return !status.IsOwnedProcess;
    }
}
