namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>Typed catalog identity plus immutable package metadata, without filesystem configuration.</summary>
/// <param name="Identity">Stable release identity within the source channel.</param>
/// <param name="DisplayName">Human-neutral engine or component package title.</param>
/// <param name="PackageRole">Whether the package is a complete engine or a named component.</param>
/// <param name="ComponentRole">Component role when PackageRole is Component, otherwise an empty string.</param>
/// <param name="PackagePath">Slash-separated, root-relative path to the immutable ZIP package.</param>
/// <param name="PackageSizeBytes">Declared ZIP package size in bytes.</param>
/// <param name="PackageSha256">Declared 64-character lowercase hexadecimal SHA-256 of the immutable ZIP package.</param>
/// <param name="InstalledSizeBytes">Declared expanded installation size in bytes.</param>
/// <param name="Compatibility">Supported operating systems and architectures for the package.</param>
/// <param name="License">Required SPDX license identifier.</param>
/// <param name="SourceChannel">Channel that produced this immutable record.</param>
/// <param name="SourceSnapshotRevision">Catalog revision that produced this immutable record.</param>
public sealed record AiArtifactRelease(
    AiArtifactReleaseIdentity Identity,
    string DisplayName,
    AiPackageRole PackageRole,
    string ComponentRole,
    string PackagePath,
    long PackageSizeBytes,
    string PackageSha256,
    long InstalledSizeBytes,
    AiArtifactCompatibility Compatibility,
    AiArtifactLicense License,
    AiRepositoryChannel SourceChannel = AiRepositoryChannel.Stable,
    long SourceSnapshotRevision = 0);
