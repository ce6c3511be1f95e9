/*
 * Online license reply holding availability, an optional signed entitlement token and a failure
 * category.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record OnlineAccountLicenseResponse
{
    public OnlineAccountLicenseAvailability Availability { get; init; }

    public string? SignedEntitlementToken { get; init; }

    public string? SafeFailureCategory { get; init; }
}
