/*
 * Defines enums for trust anchor status, the trust environment, and the purpose a trust serves.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum TrustAnchorStatus
{
    Active,
    Deprecated,
    Revoked
}

public enum TrustEnvironment
{
    Development,
    Verification,
    Release
}

public enum TrustPurpose
{
    DeveloperEntitlement,
    AiCatalog,
    ApplicationUpdateManifest
}
