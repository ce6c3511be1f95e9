/*
 * Defines enums for the outcome of an online account license lookup and the kind of online
 * entitlement.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum OnlineAccountLicenseAvailability
{
    NotConfigured,
    SignedOut,
    ServerUnavailable,
    TokenAvailable,
    Rejected
}

public enum OnlineEntitlementKind
{
    Trial30Day,
    Subscription
}
