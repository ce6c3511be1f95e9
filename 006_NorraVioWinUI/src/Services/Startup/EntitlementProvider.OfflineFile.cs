/*
 * Offline entitlement providers, one per family, share a base class that verifies signed
 * entitlement files and keeps accepted ones in a protected store. ActivateAsync reads a chosen
 * file of at most 1 MiB and verifies it with the classified activation code. It then imports the
 * bytes and derived key into the store and returns an Active snapshot. PreviewAsync runs the same
 * verification without importing. EvaluateAsync, and RefreshAsync through it, re-read this
 * family's stored entries, return the first that verifies and wipe each derived key after use.
 * Verification and store failures are turned into snapshots with an empty feature set.
 */
using System.Security.Cryptography;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.Startup;
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// The four subclasses differ only in family and provider-kind string; all behaviour lives here.
/// </summary>
public abstract class OfflineFileEntitlementProviderBase : IOfflineFileEntitlementProvider
{
    private readonly OfflineEntitlementProtectedStore _store;
    private readonly OfflineEntitlementContainerService _containers;

    protected OfflineFileEntitlementProviderBase(OfflineEntitlementFamily family, string providerKind, OfflineEntitlementProtectedStore store, OfflineEntitlementContainerService containers)
    {
        Family = family;
        ProviderKind = providerKind;
        _store = store;
        _containers = containers;
    }

    public OfflineEntitlementFamily Family { get; }
    public string ProviderKind { get; }

    /// <summary>
    /// Reports only whether the store holds any entry for this family; it neither verifies entries
    /// nor looks at the context.
    /// </summary>
    public Task<bool> CanHandleAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default) =>
        Task.FromResult(_store.Enumerate(Family).Count > 0);

    /// <summary>
    /// Entries are tried in the order the store returns them, and the first valid one wins. An
    /// empty store yields a Missing snapshot through NoMatchingOfflineFile.
    /// </summary>
    public async Task<EntitlementSnapshot> EvaluateAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ProtectedEntitlementEntry> stored = _store.Enumerate(Family);
        if (stored.Count == 0)
        {
            return Failure(EntitlementFailureCategory.NoMatchingOfflineFile);
        }

        // Starts as ProtectedStoreFailure but is overwritten on every failing entry, so the
        // result reflects the last entry tried, not the first.
        EntitlementFailureCategory firstFailure = EntitlementFailureCategory.ProtectedStoreFailure;
        foreach (ProtectedEntitlementEntry entry in stored)
        {
            // Declared outside the try so the finally block can wipe the key even when
            // verification throws after the read succeeded.
            byte[]? derivedKey = null;
            try
            {
                (byte[] documentBytes, derivedKey) = await _store.ReadAsync(entry, cancellationToken).ConfigureAwait(false);
                using OfflineEntitlementVerificationOutcome outcome = _containers.VerifyWithDerivedKey(documentBytes, Family, derivedKey, ToPolicy(context));
                if (outcome.Result.IsValid)
                {
                    return ToSnapshot(outcome.Result);
                }

                firstFailure = outcome.Result.FailureCategory;
            }
            catch (EntitlementProtectedStoreException)
            {
                // A store failure on one entry does not end the loop; later entries are still
                // tried.
                firstFailure = EntitlementFailureCategory.ProtectedStoreFailure;
            }
            finally
            {
                if (derivedKey is not null)
                {
                    // Runs for every entry whose read succeeded, valid or not, because finally
                    // also executes on the return above.
                    CryptographicOperations.ZeroMemory(derivedKey);
                }
            }
        }

        return Failure(firstFailure);
    }

    /// <summary>
    /// Verifies a candidate file against an activation code without touching the store, and returns
    /// the raw validation result instead of a snapshot.
    /// </summary>
    public async Task<EntitlementValidationResult> PreviewAsync(string activationCode, string? candidatePath, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            byte[] bytes = await ReadBoundedAsync(candidatePath, cancellationToken).ConfigureAwait(false);
            using OfflineEntitlementVerificationOutcome outcome = await _containers.VerifyWithCodeAsync(bytes, ActivationCodeClassifier.Classify(activationCode), Path.GetExtension(candidatePath), ToPolicy(context), false, cancellationToken).ConfigureAwait(false);
            return outcome.Result;
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so this clause has to come first to
            // report a missing file rather than an unavailable medium.
            return EntitlementValidationResult.Failure(EntitlementFailureCategory.NoMatchingOfflineFile, "No matching offline entitlement file was found.");
        }
        catch (IOException)
        {
            return EntitlementValidationResult.Failure(EntitlementFailureCategory.VerificationUnavailable, "The offline medium became unavailable. Choose the file again.");
        }
        catch (UnauthorizedAccessException)
        {
            return EntitlementValidationResult.Failure(EntitlementFailureCategory.VerificationUnavailable, "The offline entitlement file could not be read.");
        }
    }

    public async Task<EntitlementSnapshot> ActivateAsync(EntitlementActivationRequest request, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
    {
        // A blank path or code is rejected before any disk access.
        if (string.IsNullOrWhiteSpace(request.EntitlementDocumentPath) || string.IsNullOrWhiteSpace(request.ActivationCode))
        {
            return Failure(EntitlementFailureCategory.MalformedContainer);
        }

        try
        {
            byte[] bytes = await ReadBoundedAsync(request.EntitlementDocumentPath, cancellationToken).ConfigureAwait(false);
            using OfflineEntitlementVerificationOutcome outcome = await _containers.VerifyWithCodeAsync(bytes, ActivationCodeClassifier.Classify(request.ActivationCode), Path.GetExtension(request.EntitlementDocumentPath), ToPolicy(context), true, cancellationToken).ConfigureAwait(false);
            // Both a valid result and a derived key are required, because the key is what the
            // import stores with the bytes.
            if (!outcome.Result.IsValid || outcome.DerivedKey is null)
            {
                return Failure(outcome.Result.FailureCategory);
            }

            // The import happens only after verification passes, so the store only ever receives
            // documents that verified.
            await _store.ImportAsync(bytes, outcome.DerivedKey, Family, cancellationToken).ConfigureAwait(false);
            return ToSnapshot(outcome.Result);
        }
        catch (EntitlementContainerException exception)
        {
            // This also catches ContainerTooLarge from ReadBoundedAsync. Failure maps that
            // category to Invalid, so an empty or oversized file ends as an Invalid snapshot.
            return Failure(exception.FailureCategory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or EntitlementProtectedStoreException or CryptographicException)
        {
            // A file that vanished, an access error, a store error or a crypto error all collapse
            // to VerificationUnavailable, which Failure maps to Invalid status.
            return Failure(EntitlementFailureCategory.VerificationUnavailable);
        }
    }

    /// <summary>
    /// The current snapshot is ignored; refreshing simply re-evaluates the stored entries.
    /// </summary>
    public Task<EntitlementSnapshot> RefreshAsync(EntitlementSnapshot currentEntitlement, EntitlementEvaluationContext context, CancellationToken cancellationToken = default) =>
        EvaluateAsync(context, cancellationToken);

    /// <summary>
    /// Completes at once and leaves the protected store untouched.
    /// </summary>
    public Task DeactivateAsync(EntitlementDeactivationRequest request, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Edition comes from this provider's Family, while EntitlementFamily comes from the payload.
    /// PerpetualUse needs no expiry and a non-Beta payload, so a Professional payload without
    /// expiry is perpetual and a Beta one is not. Repository proof is taken from the public
    /// repository entitlement when present.
    /// </summary>
    private EntitlementSnapshot ToSnapshot(EntitlementValidationResult result)
    {
        OfflineEntitlementPayload payload = result.Payload ?? throw new InvalidOperationException("A valid entitlement must expose its safe payload projection.");
        return new EntitlementSnapshot
        {
            Provider = ProviderKind,
            EntitlementFamily = payload.EntitlementFamily.ToString(),
            CampaignOrProgramId = payload.CampaignOrProgramId,
            IssuerKeyFingerprint = result.IssuerKeyFingerprint,
            ActiveSubjectModules = payload.SubjectModuleId is null ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal) { payload.SubjectModuleId },
            PrerequisiteBaseEntitlements = new HashSet<string>(payload.PrerequisiteBaseEntitlements, StringComparer.OrdinalIgnoreCase),
            AllowMultipleDevices = payload.AllowMultipleDevices,
            Edition = Family switch
            {
                OfflineEntitlementFamily.Beta => EntitlementEdition.Beta,
                OfflineEntitlementFamily.Professional => EntitlementEdition.Professional,
                OfflineEntitlementFamily.Developer => EntitlementEdition.Developer,
                _ => EntitlementEdition.Free
            },
            Status = EntitlementStatus.Active,
            FeatureSet = new HashSet<string>(payload.FeatureSet, StringComparer.OrdinalIgnoreCase),
            PerpetualUse = payload.ValidUntilExclusiveUtc is null && payload.EntitlementFamily != OfflineEntitlementFamily.Beta,
            RepositoryUpdatesUntil = result.PublicRepositoryEntitlement?.RepositoryUpdatesUntilExclusiveUtc ?? ReadRepositoryUpdatesUntil(payload),
            RepositoryPortfolio = RepositoryPortfolioFor(payload.EntitlementFamily),
            SafeSubjectIdentity = string.IsNullOrWhiteSpace(payload.EntitlementSerial) ? null : payload.EntitlementSerial,
            EntitlementId = result.PublicRepositoryEntitlement?.EntitlementId,
            OfflineEntitlementContainerVersion = result.ContainerVersion,
            RepositoryProofAvailable = result.PublicRepositoryEntitlement is not null,
            DeviceBinding = payload.DeviceBindingMode == DeviceBindingMode.Unbound ? null : payload.DeviceBindingValue,
            IssuedAt = payload.IssuedAtUtc,
            ValidFrom = payload.ValidFromUtc,
            ValidUntil = payload.ValidUntilExclusiveUtc,
            LastSuccessfulRefresh = DateTimeOffset.UtcNow,
            IsSignatureValid = true
        };
    }

    /// <summary>
    /// Used only when there is no public repository entitlement. The claim is parsed with the
    /// invariant culture, and a value without an offset is read as UTC. A missing or unparsable
    /// claim falls back to the payload's exclusive expiry, which may itself be null.
    /// </summary>
    private static DateTimeOffset? ReadRepositoryUpdatesUntil(OfflineEntitlementPayload payload)
    {
        return payload.CustomClaims.TryGetValue("repositoryUpdatesUntil", out string? raw) &&
               DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
                   ? value.ToUniversalTime() : payload.ValidUntilExclusiveUtc;
    }

    /// <summary>
    /// Subject modules and any other family get no repository portfolio.
    /// </summary>
    private static RepositoryPortfolioClass RepositoryPortfolioFor(OfflineEntitlementFamily family) => family switch
    {
        OfflineEntitlementFamily.Professional => RepositoryPortfolioClass.Pro,
        OfflineEntitlementFamily.Beta => RepositoryPortfolioClass.Beta,
        OfflineEntitlementFamily.Developer => RepositoryPortfolioClass.Developer,
        _ => RepositoryPortfolioClass.None
    };

    /// <summary>
    /// Failure snapshots keep the family's edition but carry an empty feature set.
    /// NoMatchingOfflineFile maps to Missing, Expired and NotYetValid map to Expired, and every other
    /// category maps to Invalid.
    /// </summary>
    private EntitlementSnapshot Failure(EntitlementFailureCategory category) => new()
    {
        Provider = ProviderKind,
        EntitlementFamily = Family.ToString(),
        Edition = Family switch
        {
            OfflineEntitlementFamily.Beta => EntitlementEdition.Beta,
            OfflineEntitlementFamily.Professional => EntitlementEdition.Professional,
            OfflineEntitlementFamily.Developer => EntitlementEdition.Developer,
            _ => EntitlementEdition.Free
        },
        Status = category == EntitlementFailureCategory.NoMatchingOfflineFile ? EntitlementStatus.Missing :
            category is EntitlementFailureCategory.Expired or EntitlementFailureCategory.NotYetValid ? EntitlementStatus.Expired : EntitlementStatus.Invalid,
        FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        SafeFailureCategory = category.ToString()
    };

    /// <summary>
    /// Copies the time, version and device facts that verification checks into the policy object.
    /// </summary>
    private static EntitlementEvaluationPolicy ToPolicy(EntitlementEvaluationContext context) => new()
    {
        NowUtc = context.NowUtc,
        ApplicationVersion = context.ApplicationVersion,
        DeviceBinding = context.DeviceBinding,
        LastSuccessfulEvaluationUtc = context.LastSuccessfulEvaluationUtc,
        HighestObservedUtc = context.HighestObservedUtc,
        TrustedApplicationBuildUtc = context.TrustedApplicationBuildUtc
    };

    /// <summary>
    /// Size is checked from file metadata before reading, so nothing over 1,048,576 bytes is
    /// loaded. A zero-length file fails the same check and is also reported as ContainerTooLarge.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(string path, CancellationToken cancellationToken)
    {
        string full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Entitlement file was not found.");
        }
        if (info.Length is < 1 or > 1024 * 1024)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.ContainerTooLarge, null);
        }

        return await File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The provider-kind string becomes the Provider field of every snapshot this class returns.
/// </summary>
public sealed class BetaEntitlementProvider : OfflineFileEntitlementProviderBase
{
    public BetaEntitlementProvider(OfflineEntitlementProtectedStore store, OfflineEntitlementContainerService containers)
        : base(OfflineEntitlementFamily.Beta, "OfflineBeta", store, containers) { }
}

public sealed class OfflineProfessionalEntitlementProvider : OfflineFileEntitlementProviderBase
{
    public OfflineProfessionalEntitlementProvider(OfflineEntitlementProtectedStore store, OfflineEntitlementContainerService containers)
        : base(OfflineEntitlementFamily.Professional, "OfflineProfessional", store, containers) { }
}

public sealed class DeveloperFileEntitlementProvider : OfflineFileEntitlementProviderBase
{
    public DeveloperFileEntitlementProvider(OfflineEntitlementProtectedStore store, OfflineEntitlementContainerService containers)
        : base(OfflineEntitlementFamily.Developer, "OfflineDeveloper", store, containers) { }
}

/// <summary>
/// Its snapshots fall to the Free edition and the None portfolio arms. The resolver attaches them
/// to a base by family name, not by edition.
/// </summary>
public sealed class SubjectModuleEntitlementProvider : OfflineFileEntitlementProviderBase
{
    public SubjectModuleEntitlementProvider(OfflineEntitlementProtectedStore store, OfflineEntitlementContainerService containers)
        : base(OfflineEntitlementFamily.SubjectModule, "OfflineSubjectModule", store, containers) { }
}
