/*
 * Builds an install plan for a standard AI asset id and installs the asset, with optional progress
 * reports. It also exposes the time and result of the last install attempt as nullable values.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IStandardAssetDownloadService
{
    DateTime? LastInstallAttemptUtc { get; }

    string? LastInstallResult { get; }

    Task<StandardAssetInstallPlan> BuildInstallPlanAsync(
        StandardAiAssetId assetId,
        CancellationToken cancellationToken = default);

    Task<StandardAssetInstallResult> InstallAsync(
        StandardAiAssetId assetId,
        IProgress<StandardAssetInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds replaceExisting to control replacement of an installed asset; the shorter overload does
    /// not take this flag.
    /// </summary>
    Task<StandardAssetInstallResult> InstallAsync(
        StandardAiAssetId assetId,
        bool replaceExisting,
        IProgress<StandardAssetInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
