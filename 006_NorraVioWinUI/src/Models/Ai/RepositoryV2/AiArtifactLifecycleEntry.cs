/*
 * Holds an artifact release's lifecycle state, reason code, message and optional successor
 * release.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiArtifactLifecycleEntry(
    AiArtifactReleaseIdentity Identity,
    AiLifecycleState State,
    string ReasonCode,
    string Message,
    AiArtifactReleaseIdentity? Successor);
