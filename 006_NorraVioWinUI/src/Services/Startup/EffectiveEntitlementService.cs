/*
 * Turns a raw entitlement snapshot into the effective entitlement the app acts on. The service
 * fetches a snapshot from the entitlement service and passes it, with the current UTC time, to the
 * projection. The projection works out the access path, the repository portfolio, whether
 * repository updates are still covered and whether repository access is allowed, then copies the
 * remaining fields across.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class EffectiveEntitlementService : IEffectiveEntitlementService
{
    private readonly IEntitlementService _entitlements;
    private readonly Func<DateTimeOffset> _utcNow;

    public EffectiveEntitlementService(IEntitlementService entitlements, Func<DateTimeOffset>? utcNow = null)
    {
        _entitlements = entitlements;
        // The clock can be injected so expiry checks can run against a fixed time; by default it
        // reads the system UTC clock.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<EffectiveEntitlement> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await _entitlements.EvaluateAsync(cancellationToken).ConfigureAwait(false);
        // The time is read only after the snapshot arrives, so expiry is judged at the moment of
        // projection.
        return EffectiveEntitlementProjection.FromSnapshot(snapshot, _utcNow());
    }
}

public static class EffectiveEntitlementProjection
{
    public static EffectiveEntitlement FromSnapshot(EntitlementSnapshot snapshot, DateTimeOffset nowUtc)
    {
        var source = SourceOf(snapshot);
        var localUse = snapshot.AllowsNormalLocalUse;
        var entitlementIsActive = snapshot.Status is EntitlementStatus.Active or EntitlementStatus.Beta;
        var noOnlineAccountRequired = snapshot.Edition == EntitlementEdition.Free;
        // A snapshot portfolio of None is replaced by a default derived from the access path and
        // edition.
        var portfolio = snapshot.RepositoryPortfolio == RepositoryPortfolioClass.None
            ? DefaultPortfolio(source, snapshot.Edition)
            : snapshot.RepositoryPortfolio;
        // && binds tighter than ||, so a Free edition is entitled to updates whatever its status;
        // otherwise the status must be Active or Beta and the end date must be absent or still
        // ahead. Example: Pro, Active, valid until tomorrow gives true; valid until yesterday
        // gives false.
        var updatesEntitled = noOnlineAccountRequired || entitlementIsActive && (snapshot.RepositoryUpdatesUntil is null || nowUtc < snapshot.RepositoryUpdatesUntil.Value);
        // Repository access needs all three: local use allowed, a portfolio other than None, and
        // updates entitled.
        var eligible = localUse && portfolio != RepositoryPortfolioClass.None && updatesEntitled;
        // PublicBeta never yields perpetual use, a blank or whitespace device binding means not
        // device bound, and feature names are matched ignoring case.
        return new EffectiveEntitlement
        {
            BetaValidThrough = snapshot.BetaValidThrough,
            Source = source,
            Edition = snapshot.Edition,
            Status = snapshot.Status,
            FeatureSet = new HashSet<string>(snapshot.FeatureSet, StringComparer.OrdinalIgnoreCase),
            LocalUseAllowed = localUse,
            PerpetualUse = source != EntitlementAccessPath.PublicBeta && (snapshot.PerpetualUse || noOnlineAccountRequired),
            RepositoryAccessEligible = eligible,
            RepositoryPortfolio = portfolio,
            RepositoryUpdatesEntitled = updatesEntitled,
            RepositoryUpdatesUntil = snapshot.RepositoryUpdatesUntil,
            DeviceBound = !string.IsNullOrWhiteSpace(snapshot.DeviceBinding),
            AllowMultipleDevices = snapshot.AllowMultipleDevices,
            SafeSubjectIdentity = snapshot.SafeSubjectIdentity,
            EntitlementId = snapshot.EntitlementId,
            RepositoryProofAvailable = snapshot.RepositoryProofAvailable,
            OfflineEntitlementContainerVersion = snapshot.OfflineEntitlementContainerVersion,
            EntitlementFamily = snapshot.EntitlementFamily,
            SafeDiagnosticState = snapshot.SafeFailureCategory
        };
    }

    private static EntitlementAccessPath SourceOf(EntitlementSnapshot snapshot)
    {
        // Provider names are compared exactly, and any provider prefixed FreeFallback: counts as
        // Free whatever its edition.
        if (snapshot.Provider == "Free" || snapshot.Provider.StartsWith("FreeFallback:", StringComparison.Ordinal))
            return EntitlementAccessPath.Free;
        // An unrecognised provider maps to Institutional only when the edition is Institutional,
        // otherwise to Unknown.
        return snapshot.Provider switch
        {
            "PublicBeta" => EntitlementAccessPath.PublicBeta,
            "OfflineProfessional" => EntitlementAccessPath.ProOffline,
            "OnlineAccount" => EntitlementAccessPath.ProOnline,
            "OfflineBeta" => EntitlementAccessPath.Beta,
            "OfflineDeveloper" => EntitlementAccessPath.Developer,
            _ => snapshot.Edition == EntitlementEdition.Institutional ? EntitlementAccessPath.Institutional : EntitlementAccessPath.Unknown
        };
    }

    /// <summary>
    /// For the Unknown path only a Free edition gets a portfolio; anything else stays None, which
    /// blocks repository access.
    /// </summary>
    private static RepositoryPortfolioClass DefaultPortfolio(EntitlementAccessPath source, EntitlementEdition edition) => source switch
    {
        EntitlementAccessPath.Free => RepositoryPortfolioClass.Free,
        EntitlementAccessPath.ProOffline or EntitlementAccessPath.ProOnline => RepositoryPortfolioClass.Pro,
        EntitlementAccessPath.Beta => RepositoryPortfolioClass.Beta,
        EntitlementAccessPath.Developer => RepositoryPortfolioClass.Developer,
        EntitlementAccessPath.Institutional => RepositoryPortfolioClass.Institutional,
        _ => edition == EntitlementEdition.Free ? RepositoryPortfolioClass.Free : RepositoryPortfolioClass.None
    };
}
