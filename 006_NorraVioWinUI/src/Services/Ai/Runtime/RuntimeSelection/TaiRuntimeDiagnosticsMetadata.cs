/*
 * Records that hold runtime diagnostics: whether a package is installed and available, and how a
 * package maps to logical families.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Trailing fields default to null, so callers can leave out build, backend, toolkit, driver and
/// channel details.
/// </summary>
public sealed record TaiRuntimePackageEvidence(
    string RuntimeFamilyId,
    string PackageId,
    string PackageVersion,
    string Architecture,
    bool Installed,
    bool RepositoryAvailable,
    string Lifecycle,
    string? RuntimeBuild = null,
    string? Backend = null,
    string? ToolkitVersion = null,
    string? MinimumDriverVersion = null,
    string? Channel = null);

/// <summary>
/// Lists are typed as IReadOnlyList, so code reading this record cannot add entries through it.
/// </summary>
public sealed record TaiRuntimeArtifactMappingDiagnostic(
    string PackageId,
    string Architecture,
    IReadOnlyList<string> BackendIds,
    IReadOnlyList<string> RuntimeIds,
    string SourceChannel,
    string Lifecycle,
    IReadOnlyList<string> MappedLogicalFamilies,
    string MappingOutcome);
