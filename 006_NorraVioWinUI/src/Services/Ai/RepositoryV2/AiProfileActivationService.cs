/*
 * Activates an execution profile for one capability after explicit consent, then resolves it
 * against the catalog and target and rejects revoked profiles. It also refuses to replace a Manual
 * binding unless the request allows it. The binder builds a candidate configuration from the
 * current one, the one verifier whose probe id matches checks it, and the binding is then stamped
 * with hashed verification evidence. The candidate's binding lists are then rewritten for the
 * capability and persisted. Every check returns a failure before UpdateAsync, so the stored
 * configuration changes only after verification succeeds.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Success paths carry the verified binding and a null Failure; paths built by Fail carry a null
/// Binding.
/// </summary>
public sealed record AiProfileActivationResult(bool Success, MachineAiExecutionProfileBinding? Binding, AiRepositoryV2Failure? Failure);

public sealed class AiExecutionProfileActivationService : IAiExecutionProfileActivationService
{
    private readonly IAiExecutionProfileResolver _resolver;
    private readonly IAiExecutionProfileBinder _binder;
    private readonly IMachineAiConfigurationService _configuration;
    private readonly IReadOnlyList<IAiExecutionProfileCandidateVerifier> _verifiers;

    public AiExecutionProfileActivationService(
        IAiExecutionProfileResolver resolver,
        IAiExecutionProfileBinder binder,
        IEnumerable<IAiExecutionProfileCandidateVerifier> verifiers,
        IMachineAiConfigurationService configuration)
    {
        _resolver = resolver;
        _binder = binder;
        _configuration = configuration;
        // ToArray takes the verifiers once at construction, so later changes to the injected
        // sequence are not seen.
        _verifiers = verifiers.ToArray();
    }

    public async Task<AiProfileActivationResult> ActivateAsync(AiProfileActivationRequest request, CancellationToken cancellationToken = default)
    {
        // Consent is checked first, before anything is resolved or the current configuration is
        // read.
        if (!request.ExplicitActivationConsent) { return Fail(AiRepositoryV2Error.ExplicitConsentRequired, "Explicit Profile activation consent is required."); }

        var resolved = _resolver.Resolve(request.Catalog, request.Profile, request.Target);
        // Only the first blocking issue is reported, with a fallback message when the list is
        // empty.
        if (!resolved.Success) { return Fail(AiRepositoryV2Error.ProfileIncomplete, resolved.BlockingIssues.FirstOrDefault() ?? "Profile is incomplete."); }
        if (request.Catalog.Lifecycle.ProfileState(request.Profile) == NorraVio.WinUI.Models.Ai.RepositoryV2.AiLifecycleState.Revoked)
        { return Fail(AiRepositoryV2Error.ArtifactRevoked, "A revoked Profile cannot be activated."); }

        var current = _configuration.Current;
        var currentAuthority = current.CapabilityBindings.FirstOrDefault(x => x.Capability == request.Capability)?.Authority;
        // Manual authority in either the capability binding or any execution profile binding for
        // this capability counts. Non-manual bindings are replaced without extra consent.
        if (currentAuthority == MachineAiBindingAuthority.Manual || current.ExecutionProfileBindings.Any(x => x.Capability == request.Capability && x.Authority == MachineAiBindingAuthority.Manual))
        {
            if (!request.AllowReplaceManualBinding)
            {
                return Fail(AiRepositoryV2Error.ManualBindingReplacementRequiresConsent, "Replacing a Manual binding requires explicit consent.");
            }
        }

        var built = _binder.BuildCandidate(request.Capability, resolved, request.Inventory, current);
        if (!built.Success) { return new AiProfileActivationResult(false, null, built.Failure); }
        // No matching verifier yields AdapterUnavailable; two or more supporting the same probe id
        // make SingleOrDefault throw InvalidOperationException.
        var verifier = _verifiers.SingleOrDefault(x => x.Supports(resolved.Profile.Verification.ProbeId));
        if (verifier is null) { return Fail(AiRepositoryV2Error.AdapterUnavailable, "The trusted Profile verification probe is unavailable."); }

        var candidateVerification = await verifier.VerifyAsync(resolved.Profile, built.CandidateConfiguration, built.Binding, cancellationToken).ConfigureAwait(false);
        if (!candidateVerification.Success) { return Fail(AiRepositoryV2Error.ProfileVerificationFailed, candidateVerification.Reasons.FirstOrDefault() ?? "Profile verification failed."); }

        // The with-expression yields a new binding record marked Ready and carrying the evidence;
        // built.Binding keeps its original values.
        var verifiedBinding = built.Binding with
        {
            State = MachineAiComponentState.Ready,
            VerificationEvidence = BuildEvidence(resolved.Profile, built.Binding, request.Inventory, built.CandidateConfiguration, candidateVerification.ProbeVersion)
        };
        var verifiedConfiguration = built.CandidateConfiguration;
        // Filtering out every entry for the capability before appending leaves exactly one binding
        // for it, even if duplicates existed.
        verifiedConfiguration.ExecutionProfileBindings = verifiedConfiguration.ExecutionProfileBindings
            .Where(x => x.Capability != request.Capability)
            .Append(verifiedBinding)
            .ToList();
        // The capability binding is marked ManagedV2, so a later activation no longer treats it as
        // Manual.
        verifiedConfiguration.CapabilityBindings = verifiedConfiguration.CapabilityBindings
            .Where(x => x.Capability != request.Capability)
            .Append(new MachineAiCapabilityBinding
            {
                Capability = request.Capability,
                Authority = MachineAiBindingAuthority.ManagedV2,
                ExecutionProfileId = request.Profile.ProfileId,
                ExecutionProfileVersion = request.Profile.ProfileVersion,
                RuntimeId = verifiedConfiguration.Runtime.RuntimeId,
                State = MachineAiComponentState.Ready,
                LastSuccessfulHealthCheckUtc = DateTimeOffset.UtcNow
            })
            .ToList();

        // The success result is returned only if persisting succeeds; otherwise the call fails
        // with ProfileActivationFailed.
        var persisted = await _configuration.UpdateAsync(verifiedConfiguration, cancellationToken).ConfigureAwait(false);
        return persisted.Success
            ? new AiProfileActivationResult(true, verifiedBinding, null)
            : Fail(AiRepositoryV2Error.ProfileActivationFailed, "Profile configuration could not be persisted; the previous active configuration remains authoritative.");
    }

    internal static MachineAiProfileVerificationEvidence BuildEvidence(
        NorraVio.WinUI.Models.Ai.RepositoryV2.AiExecutionProfile profile,
        MachineAiExecutionProfileBinding binding,
        IReadOnlyList<NorraVio.WinUI.Models.Ai.RepositoryV2.AiInstalledArtifact> inventory,
        MachineAiConfiguration candidate,
        string probeVersion)
    {
        // Sorting by ComponentId makes the string independent of component order, e.g.
        // "r1:aa|r2:bb". First throws if no inventory item has the component's receipt id.
        var componentsHash = string.Join("|", binding.Components.OrderBy(x => x.ComponentId).Select(x => x.InstallationReceiptId + ":" + inventory.First(item => item.Receipt.ReceiptId == x.InstallationReceiptId).Receipt.PackageSha256));
        // Each identity hash is the Hash of its fields joined by "|".
        var profileHash = Hash($"{profile.Identity.ProfileId}|{profile.Identity.ProfileVersion}|{binding.Platform}|{binding.Architecture}|{binding.BackendId}");
        var receiptsHash = Hash(componentsHash);
        var runtimeHash = Hash($"{candidate.Runtime.RuntimeId}|{candidate.Runtime.Version}|{candidate.Runtime.Sha256}|{candidate.Runtime.EffectiveRuntimePath}");
        var deviceHash = Hash($"{binding.BackendId}|{candidate.LlamaCppSettings.SelectedDeviceId}");
        return new MachineAiProfileVerificationEvidence
        {
            EvidenceId = Hash(profileHash + receiptsHash + runtimeHash + deviceHash + profile.Verification.ProbeId + probeVersion),
            ProfileIdentityHash = profileHash,
            ComponentReceiptSetHash = receiptsHash,
            RuntimeIdentityHash = runtimeHash,
            DeviceBackendHash = deviceHash,
            ProbeId = profile.Verification.ProbeId,
            ProbeVersion = probeVersion,
            VerifiedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Wraps a code and message in a failed result with no binding and a null third failure
    /// argument.
    /// </summary>
    private static AiProfileActivationResult Fail(AiRepositoryV2Error code, string message) => new(false, null, new AiRepositoryV2Failure(code, message, null));
}
