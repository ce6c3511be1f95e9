using NorraVio.WinUI.Services.Ai.RepositoryContracts;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Optional hint-only advisor. Implementations must use bounded/redacted
/// evidence and must never execute returned package intent.
/// </summary>
public interface IRepositoryRuntimeCandidateRanker
{
    /// <summary>
    /// The ranking is a hint over families; treat it as advice, never as install instructions.
    /// </summary>
    Task<IReadOnlyList<string>> RankFamiliesAsync(
        ContractsInstallationCatalog catalog,
        CancellationToken ct);
}
