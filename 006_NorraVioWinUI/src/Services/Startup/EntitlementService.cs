/*
 * Merges the snapshots of all registered entitlement providers into one resolved entitlement and
 * saves a metadata projection of it. EvaluateAsync builds one evaluation context from the clock,
 * the device binding and the stored metadata, and asks each non-free provider that can handle that
 * context for a snapshot. It appends the free provider's snapshot last and hands the whole list to
 * the resolver. The saved timestamps then act as the rollback references for the next evaluation.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class EntitlementService(
    IEnumerable<IEntitlementProvider> providers,
    IDeviceBindingService deviceBinding,
    IApplicationBootstrapStore bootstrapStore,
    EffectiveEntitlementResolver resolver,
    Func<DateTimeOffset>? utcNow = null) : IEntitlementService
{
    private readonly IReadOnlyList<IEntitlementProvider> _providers = providers.ToArray();
    /// <summary>
    /// Injectable clock that defaults to the system UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);

    public async Task<EntitlementSnapshot> EvaluateAsync(
        CancellationToken cancellationToken = default)
    {
        var now = _utcNow();
        var metadata = bootstrapStore.GetEntitlementMetadata();
        // The latest stored success and observed times across all projections become the context's
        // references for detecting a clock rollback.
        var highestStored = metadata.Max(
            static projection => projection.LastSuccessfulCheckUtc);
        var highestObserved = metadata.Max(
            static projection => projection.HighestObservedUtc);
        var trustedBuildUtc = new DateTimeOffset(2026, 7, 30, 0, 0, 0, TimeSpan.Zero);
        var version = typeof(EntitlementService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var context = new EntitlementEvaluationContext(
            now,
            deviceBinding.GetVersionedBinding(),
            highestStored,
            highestObserved,
            trustedBuildUtc,
            version);

        var snapshots = new List<EntitlementSnapshot>();
        // The free provider is skipped here and evaluated separately below, so its snapshot is
        // added exactly once.
        foreach (var provider in _providers.Where(static provider => provider is not FreeEntitlementProvider))
        {
            // Cancellation is rethrown; any other provider exception becomes an Invalid snapshot,
            // so one failing provider doesn't stop the others.
            try
            {
                if (!await provider.CanHandleAsync(context, cancellationToken))
                    continue;
                snapshots.Add(await provider.EvaluateAsync(context, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                snapshots.Add(new EntitlementSnapshot
                {
                    Provider = provider.ProviderKind,
                    Edition = EntitlementEdition.Free,
                    Status = EntitlementStatus.Invalid,
                    FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    IsSignatureValid = false,
                    SafeFailureCategory = "ProviderEvaluationFailed"
                });
            }
        }

        // First throws when no FreeEntitlementProvider is registered, and exceptions from its
        // evaluation are not caught.
        var free = _providers.First(static provider => provider is FreeEntitlementProvider);
        snapshots.Add(await free.EvaluateAsync(context, cancellationToken));
        var resolved = resolver.Resolve(snapshots);

        // LastSuccessfulCheckUtc moves to now only when the resolved snapshot's signature is
        // valid. HighestObservedUtc keeps the larger of the stored value and now, so moving the
        // clock back can't lower it: with 10:00 stored and now at 09:30, it stays 10:00.
        bootstrapStore.SaveEntitlementMetadata(new EntitlementMetadataProjection
        {
            ProviderKind = resolved.Provider,
            EntitlementFamily = resolved.EntitlementFamily,
            CampaignOrProgramId = resolved.CampaignOrProgramId,
            Edition = resolved.Edition,
            Status = resolved.Status,
            ValidFromUtc = resolved.ValidFrom,
            ValidUntilUtc = resolved.ValidUntil,
            LastSuccessfulCheckUtc = resolved.IsSignatureValid ? now : highestStored,
            NextCheckAfterUtc = resolved.NextRefreshAfter,
            OfflineGraceUntilUtc = resolved.OfflineGraceUntil,
            HighestObservedUtc = highestObserved is { } observed && observed > now
                ? observed
                : now,
            TrustedApplicationBuildUtc = trustedBuildUtc,
            IssuerKeyFingerprint = resolved.IssuerKeyFingerprint,
            SafeFailureCategory = resolved.SafeFailureCategory,
            DeviceBindingVersion = 1
        });
        return resolved;
    }
}
