/*
 * Holds an execution profile's lifecycle state, reason code, message and optional successor
 * profile.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiProfileLifecycleEntry(
    AiExecutionProfileIdentity Identity,
    AiLifecycleState State,
    string ReasonCode,
    string Message,
    AiExecutionProfileIdentity? Successor);
