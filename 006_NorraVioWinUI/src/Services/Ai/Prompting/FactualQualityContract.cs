using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting;

/// <summary>
/// Task kinds whose output teaches content to students and therefore gets the factual-correctness
/// rules. Reviews, feedback, plans and reports are judged on other grounds.
/// </summary>
public static class FactualQualityContract
{
    public static bool Applies(AiTaskKind taskKind) => taskKind is
        AiTaskKind.MaterialDraft or AiTaskKind.MaterialDraftGeneration or AiTaskKind.Material or AiTaskKind.CreateMaterial
        or AiTaskKind.GenerateMaterial or AiTaskKind.GenericMaterialGeneration or AiTaskKind.MaterialVariation
        or AiTaskKind.FillInTheGap or AiTaskKind.CreateText or AiTaskKind.MultipleChoice or AiTaskKind.MatchingActivity
        or AiTaskKind.TextComprehension or AiTaskKind.ExerciseGeneration or AiTaskKind.ReasoningTest
        or AiTaskKind.WorksheetDraft or AiTaskKind.WorksheetGeneration or AiTaskKind.WorksheetSolution or AiTaskKind.WorksheetSolutions
        or AiTaskKind.EvaluationDraft;
}
