/*
 * Records an installed package as a receipt, wraps that receipt with an assessed integrity state
 * and issue list to decide whether it can be reused, and describes one component of a profile
 * install plan that may point at such a receipt.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiInstalledArtifactReceiptV2
{
    public required string ReceiptId { get; init; }
    /// <summary>
    /// Defaults to 2 when not set, and IsReusable rejects any receipt whose generation differs.
    /// </summary>
    public int RepositoryGeneration { get; init; } = 2;
    public required string RepositoryId { get; init; }
    public required string PackageId { get; init; }
    public required string PackageVersion { get; init; }
    public required AiPlatform Platform { get; init; }
    public required AiArchitecture Architecture { get; init; }
    public required string PackageSha256 { get; init; }
    public required long PackageSizeBytes { get; init; }
    public required AiInstallCategory InstallCategory { get; init; }
    public required string InstallationPath { get; init; }
    public required string PackageManifestHash { get; init; }
    public required DateTimeOffset InstalledAtUtc { get; init; }
    public required long SourceCatalogRevision { get; init; }
    public required AiRepositoryChannel SourceChannel { get; init; }
    public required long SourceSnapshotRevision { get; init; }
    public AiArtifactIntegrityState IntegrityState { get; init; } = AiArtifactIntegrityState.Valid;
    public IReadOnlyList<AiInstalledFileReceipt> Files { get; init; } = Array.Empty<AiInstalledFileReceipt>();
    public IReadOnlyList<AiInstalledExportReceipt> Exports { get; init; } = Array.Empty<AiInstalledExportReceipt>();

    /// <summary>
    /// Built fresh on each read from the package id, version, platform and architecture.
    /// </summary>
    public AiArtifactReleaseIdentity Identity => new(PackageId, PackageVersion, Platform, Architecture);
}

public sealed record AiInstalledArtifact(
    AiInstalledArtifactReceiptV2 Receipt,
    AiArtifactIntegrityState Integrity,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Checks the separate Integrity value rather than Receipt.IntegrityState, so a receipt marked
    /// Valid still fails when the assessed state differs.
    /// </summary>
    public bool IsReusable => Integrity == AiArtifactIntegrityState.Valid
        && Receipt.RepositoryGeneration == 2;
}

public sealed record AiProfileInstallPlanComponent(
    string ComponentId,
    string ComponentRole,
    bool Required,
    AiProfileInstallActionKind Action,
    AiArtifactRelease Artifact,
    AiInstalledArtifactReceiptV2? Receipt,
    string Reason);
