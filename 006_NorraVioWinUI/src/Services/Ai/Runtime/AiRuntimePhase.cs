/*
 * Lists runtime phases from loading through prompting and generation to terminal outcomes; Unknown
 * is the default value.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public enum AiRuntimePhase
{
    Unknown,
    NotConfigured,
    LoadingModel,
    ModelLoaded,
    SendingPrompt,
    WaitingForResponse,
    GeneratingResponse,
    GeneratingAnswer,
    Completed,
    Timeout,
    Canceled,
    Failed,
    Stopped,
    ExternalServerDetected,
}
