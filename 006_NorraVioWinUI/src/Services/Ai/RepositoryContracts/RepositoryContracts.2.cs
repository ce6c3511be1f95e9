/*
 * Builds offline repository proofs for Pro-Offline entitlements, maps entitlements to repository
 * access classes, and defines the credential request and result records along with a broker client
 * that issues nothing. CreateAsync checks the entitlement, gets a challenge through the given
 * authorization, confirms that the challenge names the same entitlement, then walks the stored
 * Professional containers. The first container that yields proof material for that entitlement is
 * used, and the challenge is signed with the installation key. Authorize only maps fields and
 * makes no calls, so its result can be computed before a challenge or credential is requested.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using NorraVio.Security.Entitlements;
using NorraVio.Infrastructure.Entitlements;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Orchestrates local Pro-Offline SpecificationV2 repositoryProof construction.
/// </summary>
public sealed class OfflineEntitlementRepositoryProofService : IOfflineEntitlementRepositoryProofService
{
    /// <summary>
    /// Enumerates and reads stored containers; each read returns a pair whose second item is key
    /// material that CreateAsync zeroes after use.
    /// </summary>
    private readonly OfflineEntitlementProtectedStore _store;
    private readonly OfflineEntitlementContainerService _containers;
    private readonly IDeviceBindingService _binding;
    private readonly IRepositoryInstallationIdentityService _installationKeys;
    private readonly IRepositoryChallengeClient _challenges;

    /// <summary>Initializes a new instance of the <see cref="OfflineEntitlementRepositoryProofService"/> class.</summary>
    public OfflineEntitlementRepositoryProofService(
        OfflineEntitlementProtectedStore store,
        OfflineEntitlementContainerService containers,
        IDeviceBindingService binding,
        IRepositoryInstallationIdentityService installationKeys,
        IRepositoryChallengeClient challenges)
    {
        _store = store;
        _containers = containers;
        _binding = binding;
        _installationKeys = installationKeys;
        _challenges = challenges;
    }

    /// <inheritdoc />
    public async Task<OfflineEntitlementRepositoryProof> CreateAsync(
        EffectiveEntitlement entitlement,
        RepositoryInstallationIdentity installation,
        RepositoryAccessAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // All three conditions must hold before any network call is made; for example, a
        // Pro-Offline entitlement with container version 1 returns at once with the reissue
        // reason.
        if (entitlement.Source != EntitlementAccessPath.ProOffline ||
            !entitlement.RepositoryProofAvailable ||
            entitlement.OfflineEntitlementContainerVersion != 2)
        {
            // Failure results leave all eight proof fields null and carry only a status and a
            // reason string.
            return new(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,
                null, null, null, null, null, null, null, null, "OfflineRepositoryProofReissueRequired");
        }

        var challenge = await _challenges.AcquireAsync(authorization, entitlement, installation, cancellationToken)
            .ConfigureAwait(false);
        // Both the parsed challenge and its canonical bytes are needed, because the bytes are
        // signed and returned as given; the client's own reason is used when it gives one.
        if (challenge.Challenge is null || challenge.CanonicalBytes is null)
        {
            return new(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,
                null, null, null, null, null, null, null, null,
                challenge.SafeFailureReason ?? "RepositoryChallengeUnavailable");
        }

        try
        {
            // Decoding the canonical bytes and comparing the entitlement id keeps a challenge
            // issued for another entitlement from being signed; a malformed payload surfaces as
            // FormatException and becomes RepositoryChallengeInvalid.
            if (RepositoryProofSerialization.DeserializeChallenge(challenge.CanonicalBytes.AsMemory()).EntitlementId !=
                entitlement.EntitlementId)
            {
                return new(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,
                    null, null, null, null, null, null, null, null, "RepositoryChallengeBindingInvalid");
            }
        }
        catch (FormatException)
        {
            return new(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,
                null, null, null, null, null, null, null, null, "RepositoryChallengeInvalid");
        }

        // Items are tried in enumeration order, and a container that throws or belongs to another
        // entitlement moves the loop on to the next one.
        foreach (var item in _store.Enumerate(OfflineEntitlementFamily.Professional))
        {
            byte[]? key = null;
            try
            {
                var record = await _store.ReadAsync(item, cancellationToken).ConfigureAwait(false);
                // The key is held outside the try so the finally block can zero it on every exit
                // path: match, skip, return or caught exception.
                key = record.Item2;
                // The evaluation policy is rebuilt for each item with the current time and the
                // three-part assembly version, falling back to "1.0.0" when the version is absent.
                // The raw challenge bytes are passed in so the container signature covers them.
                var material = _containers.CreateV2RepositoryProof(
                    record.Item1, OfflineEntitlementFamily.Professional, key,
                    new EntitlementEvaluationPolicy
                    {
                        NowUtc = DateTimeOffset.UtcNow,
                        ApplicationVersion = typeof(OfflineEntitlementRepositoryProofService).Assembly
                            .GetName().Version?.ToString(3) ?? "1.0.0",
                        DeviceBinding = _binding.GetVersionedBinding()
                    },
                    challenge.CanonicalBytes);
                // A container that opens but is for a different entitlement is skipped; continue
                // still runs the finally block, so its key is zeroed too.
                if (material.PublicEntitlement.EntitlementId != entitlement.EntitlementId) continue;
                // The installation key signs the same canonical bytes, which ties the proof to
                // this installation as well as to the entitlement container.
                var resultProof = _installationKeys.SignProofOfPossession(challenge.CanonicalBytes);
                return new(OfflineEntitlementRepositoryProofStatus.Ready,
                    material.PublicEntitlement,
                    material.PublicEntitlementBytes,
                    material.PublicEntitlementSignature,
                    material.IssuerCertificateBytes,
                    challenge.Challenge,
                    challenge.CanonicalBytes,
                    material.EntitlementProofSignature,
                    resultProof,
                    null,
                    challenge.ChallengeId);
            }
            catch (EntitlementContainerException) { }
            catch (CryptographicException) { }
            finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
            // Clearing the reference after zeroing means the next iteration's finally block never
            // sees a stale key.
            key = null;
        }
        // Reached when no stored container produced matching material, including when the store
        // enumerates nothing.
        return new(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,
                    null, null, null, null, null, null, null, null, "OfflineRepositoryProofUnavailable");
    }
}

/// <summary>Conservative access-class mapping.</summary>
public sealed class RepositoryAccessAuthorizationService : IRepositoryAccessAuthorizationService
{
    /// <summary>Maps public entitlement source to repository access class.</summary>
    public RepositoryAccessAuthorization Authorize(
        EffectiveEntitlement entitlement,
        RepositoryInstallationIdentity installation,
        RepositoryOperation operation)
    {
        ArgumentNullException.ThrowIfNull(entitlement);
        ArgumentNullException.ThrowIfNull(installation);
        // An ineligible entitlement gets a denial with MayRequestCredential left at its default.
        // The reason is RepositoryUpdatesExpired only when local use is still allowed but updates
        // are not entitled; otherwise it is RepositoryNotEligible.
        if (!entitlement.RepositoryAccessEligible)
        {
            return new RepositoryAccessAuthorization
            {
                Portfolio = entitlement.RepositoryPortfolio,
                Operation = operation,
                SafeDenialReason = entitlement.LocalUseAllowed && !entitlement.RepositoryUpdatesEntitled
                    ? "RepositoryUpdatesExpired" : "RepositoryNotEligible"
            };
        }
        // Free and PublicBeta share the Free class; any source not listed maps to null rather than
        // to a default class.
        RepositoryAccessClass? accessClass = entitlement.Source switch
        {
            EntitlementAccessPath.Free or EntitlementAccessPath.PublicBeta => RepositoryAccessClass.Free,
            EntitlementAccessPath.ProOffline => RepositoryAccessClass.ProOffline,
            EntitlementAccessPath.ProOnline => RepositoryAccessClass.ProOnline,
            EntitlementAccessPath.Beta => RepositoryAccessClass.Beta,
            EntitlementAccessPath.Developer => RepositoryAccessClass.Developer,
            EntitlementAccessPath.Institutional => RepositoryAccessClass.Institutional,
            _ => null
        };
        // Only a mapped class sets MayRequestCredential to true; an unknown source is denied even
        // though the entitlement was eligible.
        return accessClass is null
            ? new RepositoryAccessAuthorization
            {
                Portfolio = entitlement.RepositoryPortfolio,
                Operation = operation,
                SafeDenialReason = "RepositoryAccessClassUnknown"
            }
            : new RepositoryAccessAuthorization
            {
                MayRequestCredential = true,
                AccessClass = accessClass,
                Portfolio = entitlement.RepositoryPortfolio,
                Operation = operation
            };
    }
}

/// <summary>Credential acquisition request context.</summary>
public sealed record RepositoryCredentialRequest(
    RepositoryAccessAuthorization Authorization,
    RepositoryInstallationIdentity Installation,
    EffectiveEntitlement Entitlement,
    OfflineEntitlementRepositoryProof? OfflineProof = null);

/// <summary>Repository read credential.</summary>
public sealed record RepositoryReadCredential(
    string AccessToken,
    string Issuer,
    string Subject,
    string Audience,
    IReadOnlySet<string> Scopes,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string? TokenId);

/// <summary>Credential broker outcome.</summary>
public sealed record RepositoryCredentialBrokerResult(
    RepositoryCredentialBrokerStatus Status,
    RepositoryReadCredential? Credential = null,
    string? SafeFailureReason = null);

/// <summary>Broker client that issues no credential and reports the broker as not configured.</summary>
public sealed class UnavailableRepositoryCredentialBrokerClient : IRepositoryCredentialBrokerClient
{
    /// <summary>
    /// The request and token are ignored, and an already completed task is returned, so callers
    /// always see NotConfigured with no credential.
    /// </summary>
    public Task<RepositoryCredentialBrokerResult> AcquireRepositoryReadCredentialAsync(
        RepositoryCredentialRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new RepositoryCredentialBrokerResult(RepositoryCredentialBrokerStatus.NotConfigured,
            null, "RepositoryCredentialBrokerNotConfigured"));
}
