/*
 * Represents one AI package manifest as an immutable record whose computed properties default
 * missing model types, gate installation on lifecycle status and find the entrypoint file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVio.WinUI.Models.Ai.RepositoryV1;

public sealed record AiPackageManifestV1
(
    int SchemaVersion,
    string PackageId,
    string PackageVersion,
    string DisplayName,
    AiPackageTypeV1 PackageType,
    AiPackageReleaseChannelV1 ReleaseChannel,
    AiPackageLifecycleStatusV1 LifecycleStatus,
    IReadOnlyList<AiPackageFileV1> Files,
    string? UpstreamVersion = null,
    string? Description = null,

    AiRuntimeFamilyV1? RuntimeFamily = null,
    string? MinimumRuntimeVersion = null,

    string? ModelFamily = null,
    IReadOnlyList<AiModelTypeV1>? ModelTypes = null,
    string? PromptInstructorPackageId = null,

    AiPlatformV1? Platform = null,
    AiArchitectureV1? Architecture = null,
    AiRuntimeBackendV1? Backend = null,

    AiPackageHardwareRequirementsV1? Hardware = null,
    AiPackageQualityV1? Quality = null)
{
    /// <summary>
    /// Yields an empty list when ModelTypes is null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<AiModelTypeV1> EffectiveModelTypes =>
        ModelTypes ?? Array.Empty<AiModelTypeV1>();

    /// <summary>
    /// Only Revoked blocks installation; every other lifecycle status counts as installable.
    /// </summary>
    public bool IsInstallable =>
        LifecycleStatus != AiPackageLifecycleStatusV1.Revoked;

    /// <summary>
    /// Null when no file has the Entrypoint role; SingleOrDefault throws InvalidOperationException
    /// when two or more do.
    /// </summary>
    public AiPackageFileV1? Entrypoint =>
        Files.SingleOrDefault(file => file.Role == AiPackageFileRoleV1.Entrypoint);
}
