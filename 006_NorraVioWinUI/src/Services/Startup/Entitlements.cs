/*
 * Previews and then confirms entitlement activation from an activation code. The code is
 * classified first: invalid codes and the online commercial family end in failure previews, while
 * offline families get candidate files, either from an explicit path or from discovery, and the
 * provider registered for that family validates each file in turn. A valid preview carries the
 * file that passed. ConfirmAsync needs that preview and its CandidatePath: it activates the file
 * through the same provider and registers only Active or Trial results.
 */
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record OfflineEntitlementActivationPreview
{
    public required ActivationCodeClassification Classification { get; init; }

    public string? CandidatePath { get; init; }

    public required EntitlementValidationResult Validation { get; init; }

    /// <summary>
    /// True only when validation passed and the code is an offline one; ConfirmAsync returns a Free
    /// snapshot whenever this is false.
    /// </summary>
    public bool RequiresConfirmation => Validation.IsValid && Classification.IsOffline;
}

public sealed class CommercialServerEntitlementProvider
{
    /// <summary>
    /// Never produces a success: a code outside the online commercial family reports
    /// InvalidCodeFormat, and an online commercial code reports that online activation is
    /// unavailable.
    /// </summary>
    public EntitlementValidationResult PreviewUnavailable(ActivationCodeClassification classification)
    {
        if (classification.Family != ActivationCodeFamily.OnlineCommercial)
        {
            return EntitlementValidationResult.Failure(
                EntitlementFailureCategory.InvalidCodeFormat,
                "The activation code format is invalid.");
        }

        return EntitlementValidationResult.Failure(
            EntitlementFailureCategory.OnlineActivationUnavailable,
            "Online license activation is not available in this build. You can continue with NorraVio Free or activate a supported offline entitlement.");
    }
}

public sealed class EntitlementActivationCoordinator : IEntitlementActivationCoordinator
{
    /// <summary>
    /// Keyed by each provider's Family; asking for a family with no registered provider throws
    /// KeyNotFoundException in PreviewAsync and ConfirmAsync.
    /// </summary>
    private readonly IReadOnlyDictionary<OfflineEntitlementFamily, IOfflineFileEntitlementProvider> _offlineProviders;
    private readonly NorraVio.Infrastructure.Entitlements.OfflineEntitlementDiscoveryService _discovery;
    private readonly CommercialServerEntitlementProvider _commercial;
    private readonly IEntitlementActivationRegistry _registry;

    public EntitlementActivationCoordinator(
        IEnumerable<IOfflineFileEntitlementProvider> offlineProviders,
        NorraVio.Infrastructure.Entitlements.OfflineEntitlementDiscoveryService discovery,
        CommercialServerEntitlementProvider commercial,
        IEntitlementActivationRegistry registry)
    {
        // ToDictionary throws ArgumentException if two injected providers report the same Family,
        // so construction fails.
        _offlineProviders = offlineProviders.ToDictionary(provider => provider.Family);
        _discovery = discovery;
        _commercial = commercial;
        _registry = registry;
    }

    public async Task<OfflineEntitlementActivationPreview> PreviewAsync(
        string activationCode,
        string? explicitCandidatePath,
        NorraVio.Infrastructure.Entitlements.OfflineEntitlementDiscoveryContext discoveryContext,
        EntitlementEvaluationContext evaluationContext,
        CancellationToken cancellationToken = default)
    {
        var classification = ActivationCodeClassifier.Classify(activationCode);
        if (!classification.IsValid)
        {
            // The preview carries the classifier's own failure category, with the generic message
            // from Failure.
            return Failure(classification, classification.FailureCategory);
        }

        if (classification.Family == ActivationCodeFamily.OnlineCommercial)
        {
            return new OfflineEntitlementActivationPreview
            {
                Classification = classification,
                Validation = _commercial.PreviewUnavailable(classification)
            };
        }

        var family = ActivationCodeClassifier.ToOfflineFamily(classification.Family);
        IReadOnlyList<string> candidates;
        if (!string.IsNullOrWhiteSpace(explicitCandidatePath))
        {
            // An explicit path replaces discovery entirely. It is made absolute, and a relative
            // path resolves against the process's current directory.
            candidates = [Path.GetFullPath(explicitCandidatePath)];
        }
        else
        {
            var discovery = _discovery.Discover(family, discoveryContext);
            // Only this discovery category aborts here. Any other outcome falls through to its
            // candidate list, and an empty list becomes NoMatchingOfflineFile below.
            if (discovery.FailureCategory == EntitlementFailureCategory.DataPathOrCopyMismatch)
                return Failure(classification, discovery.FailureCategory);
            candidates = discovery.CandidatePaths;
        }

        if (candidates.Count == 0)
        {
            return Failure(classification, EntitlementFailureCategory.NoMatchingOfflineFile);
        }

        // The first valid candidate wins, and the remaining ones are not checked. For candidates
        // [a, b, c] where only b is valid, b is returned and c is never read. If none is valid,
        // the failure from the last candidate checked is reported.
        EntitlementValidationResult? finalFailure = null;
        foreach (var candidate in candidates)
        {
            var validation = await _offlineProviders[family].PreviewAsync(
                activationCode,
                candidate,
                evaluationContext,
                cancellationToken);
            if (validation.IsValid)
            {
                return new OfflineEntitlementActivationPreview
                {
                    Classification = classification,
                    CandidatePath = candidate,
                    Validation = validation
                };
            }

            finalFailure = validation;
        }

        return new OfflineEntitlementActivationPreview
        {
            Classification = classification,
            Validation = finalFailure ?? EntitlementValidationResult.Failure(
                EntitlementFailureCategory.NoMatchingOfflineFile,
                "No matching offline entitlement file was found.")
        };
    }

    public async Task<EntitlementSnapshot> ConfirmAsync(
        OfflineEntitlementActivationPreview preview,
        string activationCode,
        EntitlementEvaluationContext evaluationContext,
        CancellationToken cancellationToken = default)
    {
        // A preview that failed, came from an online code, or has no file path yields a Free
        // snapshot without calling any provider.
        if (!preview.RequiresConfirmation || string.IsNullOrWhiteSpace(preview.CandidatePath))
        {
            return EntitlementSnapshot.Free("Free");
        }

        var family = ActivationCodeClassifier.ToOfflineFamily(preview.Classification.Family);
        var activation = await _offlineProviders[family].ActivateAsync(
            new EntitlementActivationRequest(preview.CandidatePath, activationCode),
            evaluationContext,
            cancellationToken);
        // Only Active or Trial results are registered; other statuses are handed back
        // unchanged.
        if (activation.Status is not (EntitlementStatus.Active or EntitlementStatus.Trial))
        {
            return activation;
        }

        // The registry's returned snapshot is handed back in place of the provider's activation
        // result.
        return await _registry.RegisterAsync(activation, cancellationToken);
    }

    /// <summary>
    /// Only NoMatchingOfflineFile gets the "choose a file or continue with Free" hint; every other
    /// category shares one generic message.
    /// </summary>
    private static OfflineEntitlementActivationPreview Failure(
        ActivationCodeClassification classification,
        EntitlementFailureCategory category)
    {
        return new OfflineEntitlementActivationPreview
        {
            Classification = classification,
            Validation = EntitlementValidationResult.Failure(
                category,
                category == EntitlementFailureCategory.NoMatchingOfflineFile
                ? "No matching offline entitlement file was found. Choose a license file manually or continue with Free."
                : "The activation code or entitlement file could not be verified.")
        };
    }
}
