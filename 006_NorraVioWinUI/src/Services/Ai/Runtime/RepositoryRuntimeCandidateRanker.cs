/*
 * Ranks runtime families for a repository catalog. It hands the catalog's Runtimes list to the
 * install recommendation service and returns that service's family list as is, passing the
 * cancellation token straight through.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class RepositoryRuntimeCandidateRanker : IRepositoryRuntimeCandidateRanker
{
    private readonly RuntimeSelectionInstallRecommendationService recommendation;
    public RepositoryRuntimeCandidateRanker(RuntimeSelectionInstallRecommendationService recommendation) => this.recommendation = recommendation;
    public Task<IReadOnlyList<string>> RankFamiliesAsync(ContractsInstallationCatalog catalog, CancellationToken ct) =>
        recommendation.ResolveFamiliesAsync(catalog.Runtimes, ct);
}
