/*
 * Enumerates the ways a release endpoint value can be rejected, plus None.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum ReleaseEndpointFailureCategory
{
    None,
    Missing,
    TooLong,
    MultipleValues,
    InvalidUri,
    HttpsRequired,
    LocalAddressRejected,
    CredentialsRejected,
    QueryRejected,
    FragmentRejected,
    HostRejected,
    DevelopmentOverrideRejected
}
