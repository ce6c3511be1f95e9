/*
 * Pairs a profile component with the artifact release it resolves to.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed record ResolvedExecutionProfileComponent(
    AiExecutionProfileComponent Component,
    AiArtifactRelease Artifact);
