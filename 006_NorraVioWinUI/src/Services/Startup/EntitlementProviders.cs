/*
 * Defines the inputs passed to entitlement providers, derives a versioned device binding by
 * hashing machine identity fields, and supplies a provider that grants the free entitlement
 * without conditions.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// NowUtc and DeviceBinding must be supplied; the other timestamps default to null and the version
/// to 1.0.0.
/// </summary>
public sealed record EntitlementEvaluationContext(
    DateTimeOffset NowUtc,
    string DeviceBinding,
    DateTimeOffset? LastSuccessfulEvaluationUtc = null,
    DateTimeOffset? HighestObservedUtc = null,
    DateTimeOffset? TrustedApplicationBuildUtc = null,
    string ApplicationVersion = "1.0.0");

public sealed record EntitlementActivationRequest(string EntitlementDocumentPath, string? ActivationCode = null);

public sealed record EntitlementDeactivationRequest(bool RemoveLocalEntitlement);

public sealed class DeviceBindingService : IDeviceBindingService
{
    private readonly ILocalRuntimeMachineIdentityService _machineIdentity;

    public DeviceBindingService(ILocalRuntimeMachineIdentityService machineIdentity)
    {
        _machineIdentity = machineIdentity;
    }
    public string GetVersionedBinding()
    {
        var machineIdentity = _machineIdentity.GetOrCreateIdentity();
        // Joins the version tag and three machine identity fields with | and hashes the result
        // with SHA-256, so the same machine yields the same binding and a change in any field
        // gives a different one.
        var material = string.Join("|", [
            "taa-device-v1",
            machineIdentity.MachineKey,
            machineIdentity.OsFamily,
            machineIdentity.CpuSummaryHash
        ]);
        // The result is the tag, a colon and 64 lowercase hex characters.
        return "taa-device-v1:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}

public sealed class FreeEntitlementProvider : IEntitlementProvider
{
    public string ProviderKind => "Free";
    /// <summary>
    /// Accepts every context without inspecting it.
    /// </summary>
    public Task<bool> CanHandleAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<EntitlementSnapshot> EvaluateAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(EntitlementSnapshot.Free(ProviderKind));
    /// <summary>
    /// Activation and refresh ignore their request and current snapshot and return the free
    /// snapshot again.
    /// </summary>
    public Task<EntitlementSnapshot> ActivateAsync(EntitlementActivationRequest request, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => EvaluateAsync(context, cancellationToken);
    public Task<EntitlementSnapshot> RefreshAsync(EntitlementSnapshot currentEntitlement, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => EvaluateAsync(context, cancellationToken);
    /// <summary>
    /// Deactivation does nothing and completes at once.
    /// </summary>
    public Task DeactivateAsync(EntitlementDeactivationRequest request, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
