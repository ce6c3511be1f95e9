/*
 * Carries whether a full-sentence answer instruction is required, with a reason.
 */
namespace NorraVio.WinUI.Services.Ai;

public sealed record FullSentenceAnswerInstructionResult(bool Required, string Reason);
