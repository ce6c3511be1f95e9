/*
 * Immutable snapshot that bundles capability rows, the effective mode, engine and model, the
 * automatic recommendation, pending change totals, display strings and an install plan into one
 * record value.
 */
using System.Collections.Generic;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed record AiInstallationManagerState(
    IReadOnlyList<AiInstallationManagerCapabilityState> CapabilityRows,
    AiCapabilityManagementMode EffectiveManagementMode,
    string EffectiveEngine,
    string EffectiveModel,
    RuntimeManifestV1 AutomaticRecommendation,
    IReadOnlyList<RuntimeManifestV1> CompatibleAutomaticEngines,
    bool PendingChanges,
    long PendingDownloadBytes,
    string PrimaryAction,
    bool CanApply,
    string GlobalStatus,
    string PendingSummary,
    RepositoryBeginnerInstallPlan Plan)
{
    /// <summary>
    /// Nullable and outside the positional parameters, so it stays null unless set in an object
    /// initializer or a with expression.
    /// </summary>
    public ModelManifestV1? AutomaticModel { get; init; }
}
