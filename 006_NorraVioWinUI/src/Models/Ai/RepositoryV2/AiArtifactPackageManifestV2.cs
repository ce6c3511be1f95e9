/*
 * Immutable version-two manifest for one artifact release, combining identity, display text,
 * roles, install category, compatibility, license, optional installed size and prompt-instructor
 * metadata.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>
/// Record equality compares the list properties by reference, so two manifests holding equal files,
/// exports or dependencies in separate list instances are unequal.
/// </summary>
public sealed record AiArtifactPackageManifestV2(
    AiArtifactReleaseIdentity Identity,
    string DisplayName,
    string Description,
    AiPackageRole PackageRole,
    string ComponentRole,
    AiInstallCategory InstallCategory,
    AiArtifactCompatibility Compatibility,
    long? InstalledSizeBytes,
    AiPackageLicense License,
    IReadOnlyList<AiPackageFile> Files,
    IReadOnlyList<AiPackageExport> Exports,
    IReadOnlyList<AiPackageDependency> Dependencies,
    AiPromptInstructorMetadata PromptInstructor);
