/*
 * Result of resolving a profile for a target; Success holds when no blocking issue was recorded,
 * whatever the warnings.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed record ResolvedExecutionProfile(
    AiExecutionProfile Profile,
    AiExecutionTarget Target,
    IReadOnlyList<ResolvedExecutionProfileComponent> Components,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> BlockingIssues)
{
    public bool Success => BlockingIssues.Count == 0;
}
