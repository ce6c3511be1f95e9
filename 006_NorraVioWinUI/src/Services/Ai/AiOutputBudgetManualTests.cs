/*
 * Runs assertion checks against AiTaskService's output-budget resolution and AiDebugSnapshot's
 * result status, using fixed option and prompt values. Each check goes through Require, which only
 * records a message. After every check has run, any recorded messages are joined into one
 * InvalidOperationException; otherwise a single pass line is returned.
 */
using System;
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class AiOutputBudgetManualTests
{
    public static IReadOnlyList<string> RunAll()
    {
        // Failed checks are collected here so one run reports all of them instead of stopping at
        // the first.
        var failures = new List<string>();
        // Baseline has a 650-token configured cap and a 16384-token context, so the MaterialDraft
        // checks below expect the budget to rise well above the configured cap.
        var options = new AiProviderOptions
        {
            AiProcessingMode = "ControlledLlamaCppServer",
            MaxTokens = 650,
            ResolvedContextSize = 16384
        };
        var materialDraft = new AiTaskRequest { TaskKind = AiTaskKind.MaterialDraft };
        var prompt = new PromptPackage { EstimatedInputTokens = 2158, MaxOutputTokens = 650 };

        var requested = AiTaskService.ResolveRequestedOutputBudget(materialDraft, options, prompt);
        Require(requested >= 3072, "MaterialDraft requested budget should be at least 3072 and must not remain 650.", failures);
        Require(AiTaskService.ResolveEffectiveOutputBudget(materialDraft, options, prompt, requested).EffectiveMaxOutputTokens >= 3072, "MaterialDraft effective budget should be at least 3072 with 16k context.", failures);

        var sectioned = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            RequestedItemCount = 8,
            UserInstructions = "Create a sectioned plain text Multiple-Choice Test with source context."
        };
        sectioned.Parameters["IntendedSkeletonId"] = "multiple-choice-test-plain-v0";
        // Same MaterialDraft kind, but with an item count, a skeleton id and 900 source-context
        // tokens. For this request the expected minimum climbs from 3072 to 4096.
        var sourcePrompt = new PromptPackage { EstimatedInputTokens = 2400, MaxOutputTokens = 650, SourceContextTokens = 900 };
        Require(AiTaskService.ResolveRequestedOutputBudget(sectioned, options, sourcePrompt) >= 4096, "Sectioned/source-heavy Multiple-Choice Test should request 4096 where context allows.", failures);

        Require(AiTaskService.ResolveRequestedOutputBudget(new AiTaskRequest { TaskKind = AiTaskKind.MaterialDraft, IsRepairAttempt = true }, options, prompt) >= 4096, "MaterialDraft repair budget should be at least 4096.", failures);
        Require(AiTaskService.ResolveRepairOutputBudget(materialDraft, requested) >= Math.Max(4096, requested), "Repair max output tokens should be at least the original budget and preferably 4096.", failures);

        // Tight case: a 3200-token context minus 2900 estimated input tokens leaves about 300
        // tokens. A 4096 request cannot fit, so it must be reduced to a positive value and
        // reported with ClampReason "ContextPressure".
        var tightOptions = new AiProviderOptions
        {
            AiProcessingMode = "ControlledLlamaCppServer",
            MaxTokens = 4096,
            ResolvedContextSize = 3200
        };
        var tightPrompt = new PromptPackage { EstimatedInputTokens = 2900, MaxOutputTokens = 4096 };
        var tightBudget = AiTaskService.ResolveEffectiveOutputBudget(materialDraft, tightOptions, tightPrompt, 4096);
        Require(tightBudget.EffectiveMaxOutputTokens > 0, "Context-pressure clamp should never produce a negative or zero budget.", failures);
        Require(tightBudget.EffectiveMaxOutputTokens < 4096, "Context-pressure clamp should reduce budget near the context limit.", failures);
        Require(string.Equals(tightBudget.ClampReason, "ContextPressure", StringComparison.OrdinalIgnoreCase), "Context-pressure clamp should be diagnosed.", failures);

        // A success flag combined with finish reason "length" is expected to show as truncated in
        // the computed ResultStatus.
        var snapshot = new AiDebugSnapshot { Success = true, FinishReason = "length", OutputLimitReached = true, OutputTruncatedByMaxTokens = true };
        Require(string.Equals(snapshot.ResultStatus, "Incomplete / Truncated", StringComparison.Ordinal), "Finish reason length/output limit should not be reported as plain success.", failures);

        if (failures.Count > 0)
        {
            throw new InvalidOperationException("AiOutputBudgetManualTests failed: " + string.Join("; ", failures));
        }

        return new[] { "AiOutputBudgetManualTests passed." };
    }

    /// <summary>
    /// Appends the message only when the condition is false, and never throws itself.
    /// </summary>
    private static void Require(bool condition, string message, List<string> failures)
    {
        if (!condition)
        {
            failures.Add(message);
        }
    }
}
