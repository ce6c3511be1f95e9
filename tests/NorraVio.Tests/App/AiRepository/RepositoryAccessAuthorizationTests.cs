/*
 * Checks how the repository access authorization service decides from an effective entitlement. An
 * eligible entitlement maps its access path to an access class and may request a credential. An
 * ineligible entitlement, or an unknown path, is denied with a fixed reason code. Each case builds
 * an entitlement through the Entitlement helper and calls Authorize with one shared installation
 * identity. It then checks three outputs together: AccessClass, MayRequestCredential and
 * SafeDenialReason.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.AiRepository;

/// <summary>
/// The repository entitlement gate: which licence source may ask the broker for a read credential,
/// and under which access class.
/// </summary>
public sealed class RepositoryAccessAuthorizationTests
{
    /// <summary>
    /// One installation identity shared by every case, so only the entitlement and the operation
    /// vary between tests.
    /// </summary>
    private static readonly RepositoryInstallationIdentity Installation = new("AAAA");

    [Theory]
    [InlineData(EntitlementAccessPath.Free, RepositoryAccessClass.Free)]
    [InlineData(EntitlementAccessPath.PublicBeta, RepositoryAccessClass.Free)]
    [InlineData(EntitlementAccessPath.ProOffline, RepositoryAccessClass.ProOffline)]
    [InlineData(EntitlementAccessPath.ProOnline, RepositoryAccessClass.ProOnline)]
    [InlineData(EntitlementAccessPath.Unknown, null)]
    public void EligibleEntitlement_MapsToItsAccessClass(EntitlementAccessPath source, RepositoryAccessClass? expected)
    {
        var authorization = new RepositoryAccessAuthorizationService().Authorize(Entitlement(source, eligible: true), Installation, RepositoryOperation.ReadCatalog);

        Assert.Equal(expected, authorization.AccessClass);
        // MayRequestCredential must follow the access class. PublicBeta maps to Free and may still
        // request, while Unknown yields no class and may not.
        Assert.Equal(expected is not null, authorization.MayRequestCredential);
        Assert.Equal(expected is null ? "RepositoryAccessClassUnknown" : null, authorization.SafeDenialReason);
    }

    [Theory]
    [InlineData(true, "RepositoryUpdatesExpired")]
    [InlineData(false, "RepositoryNotEligible")]
    public void IneligibleEntitlement_IsDenied(bool localUseAllowed, string reason)
    {
        // ProOffline maps to a class when eligible, so any denial here comes from the eligibility
        // flag alone. LocalUseAllowed then picks the reason: true gives RepositoryUpdatesExpired,
        // false gives RepositoryNotEligible.
        var entitlement = Entitlement(EntitlementAccessPath.ProOffline, eligible: false) with { LocalUseAllowed = localUseAllowed };

        var authorization = new RepositoryAccessAuthorizationService().Authorize(entitlement, Installation, RepositoryOperation.DownloadArtifact);

        Assert.False(authorization.MayRequestCredential);
        Assert.Null(authorization.AccessClass);
        Assert.Equal(reason, authorization.SafeDenialReason);
    }

    /// <summary>
    /// Edition and portfolio stay Free in every case, yet ProOnline still maps to ProOnline, so the
    /// access class follows Source rather than Edition.
    /// </summary>
    private static EffectiveEntitlement Entitlement(EntitlementAccessPath source, bool eligible) => new()
    {
        Source = source,
        Edition = EntitlementEdition.Free,
        Status = EntitlementStatus.Active,
        RepositoryAccessEligible = eligible,
        RepositoryPortfolio = RepositoryPortfolioClass.Free
    };
}
