/*
 * Pins one root key id to a SHA-256 fingerprint of its public key with state Active, and loads a
 * trust bundle file only if its roots match these pins exactly.
 */
namespace NorraVio.Infrastructure.Entitlements;

public static class ProductionOfflineEntitlementTrust
{
    public const string PrimaryRootKeyId = "taa-offline-root-v1-20260818142940";
    public const string PrimaryRootFingerprintSha256 = "64f528a67a7bb18a18ee29fa6252fab2d8872d48f38b9a4868ac03cf6be250b6";

    private static readonly IReadOnlyCollection<PinnedRootTrustAnchor> Pins =
    [
        new(
            PrimaryRootKeyId,
            Convert.FromHexString(PrimaryRootFingerprintSha256),
            Security.Entitlements.RootTrustState.Active)
    ];

    public static RootTrustBundleService Load(string path) =>
        RootTrustBundleFile.LoadPinned(path, Pins);
}
