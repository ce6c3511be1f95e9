/*
 * Result of rendering a structured Fill-in-the-Gap draft: the optional output, total, valid and
 * invalid item counts, warnings and rendered answers.
 */
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

public sealed record FillInTheGapStructuredDraftRenderResult(
    AiStructuredMaterialOutput? Output,
    int ItemCount,
    int ValidItemCount,
    int InvalidItemCount,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> RenderedAnswers);
