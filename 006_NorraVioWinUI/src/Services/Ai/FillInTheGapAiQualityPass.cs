using System.Text;
using System.Text.Json;
using NorraVio.Application.Ai;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// A second, short AI call that reviews finished gap-fill output item by item (sentence frame
/// against its solution) and returns repairs only. The caller validates any repair again and keeps
/// the original output when the repair fails.
/// </summary>
public sealed class FillInTheGapAiQualityPass
{
    private const int MaxReviewOutputTokens = 1200;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private readonly IAiProvider _provider;
    private readonly IEldeNorCapabilityBroker _broker;

    public FillInTheGapAiQualityPass(IAiProvider provider, IEldeNorCapabilityBroker broker)
    {
        _provider = provider;
        _broker = broker;
    }

    public async Task<FillInTheGapAiQualityPassResult> ReviewAsync(
        AiTaskRequest request,
        AiStructuredMaterialOutput output,
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        var targetLanguage = ResolveTargetLanguage(request);
        var hasSolution = !string.IsNullOrWhiteSpace(output.Solution);
        var result = new FillInTheGapAiQualityPassResult
        {
            Enabled = !string.IsNullOrWhiteSpace(output.StudentPage),
            TargetLanguage = targetLanguage,
            PairwiseCheckRequired = hasSolution,
            RepairOnlyMode = true,
            StructuredItemPlanningRequired = hasSolution,
        };
        if (!result.Enabled)
        {
            result.Reason = "No student page to review.";
            return result;
        }

        var prompt = BuildPromptPackage(request, output, targetLanguage);
        result.PromptPreview = prompt.FullPromptPreview;
        result.PromptTokenEstimate = prompt.EstimatedInputTokens;
        result.Ran = true;
        options.WorkloadLeaseOwnedByCapabilityBroker = true;
        AiTaskResult? taskResult;
        try
        {
            var execution = await _broker.ExecuteAsync(
                EldeNorCapability.Generation,
                new EldeNorCapabilityRequestContext
                {
                    WorkloadId = request.Id + "-quality-pass",
                    Purpose = "Fill-in-the-Gap quality pass",
                    LocalOnly = true,
                    ConfiguredProviderIsLocal = true,
                    AllowExternalProvider = false,
                    RequestedBackendAvailable = true,
                    EstimatedInputTokens = prompt.EstimatedInputTokens,
                    ExecuteOperationAsync = async token => await _provider.GenerateAsync(prompt, options, token),
                },
                cancellationToken);
            result.Canceled = execution.Canceled;
            taskResult = execution.Payload as AiTaskResult;
        }
        catch (OperationCanceledException)
        {
            result.Canceled = true;
            return result;
        }

        if (taskResult?.IsCanceled == true)
        {
            result.Canceled = true;
        }

        if (result.Canceled)
        {
            return result;
        }

        if (taskResult is null || !taskResult.Success || string.IsNullOrWhiteSpace(taskResult.OutputText))
        {
            result.Failed = true;
            result.Reason = taskResult?.ErrorMessage ?? "Quality pass returned no output.";
            return result;
        }

        result.CompletionTokenEstimate = taskResult.OutputTokenEstimate;
        ApplyReview(result, taskResult.OutputText);
        return result;
    }

    public static string BuildPromptForTesting(AiTaskRequest request, AiStructuredMaterialOutput output, string targetLanguage)
    {
        return BuildPromptPackage(request, output, targetLanguage).UserPrompt;
    }

    private static PromptPackage BuildPromptPackage(AiTaskRequest request, AiStructuredMaterialOutput output, string targetLanguage)
    {
        var system = "You review Fill-in-the-Gap exercises for a teacher. Return valid JSON only.";
        var user = new StringBuilder();
        user.AppendLine("Review this Fill-in-the-Gap exercise item by item.");
        if (!string.IsNullOrWhiteSpace(targetLanguage))
        {
            user.AppendLine($"Student text language: {targetLanguage}.");
        }

        AppendIfPresent(user, "Teacher request", request.UserInstructions);
        AppendIfPresent(user, "Learning objective", request.LearningObjective);
        AppendIfPresent(user, "Focus items", request.ItemsText);
        user.AppendLine();
        user.AppendLine("Check the completed sentence after inserting each solution into its blank. If the completed sentence is wrong, repair either the sentence frame or the answer form so that both fit together.");
        user.AppendLine("Apply the ordinary inflection and agreement requirements of the student text language. Do not use hardcoded app-side grammar lists.");
        user.AppendLine("Check whether each blank tests a meaningful answer target. If a blank tests a weak filler word or arbitrary context word, rewrite the item so that the blank tests a more important answer target from the teacher request, Focus items, learning objective, or source/context material.");
        user.AppendLine("Do not invent a fixed subject list. After replacing an answer target, rewrite the sentence frame so that exactly one answer fits the blank.");
        user.AppendLine("Keep the number of items, the numbering and exactly one blank (_____) per item.");
        user.AppendLine("Return only corrected studentPage and solution data. Return valid JSON only with this schema:");
        user.AppendLine("{\"needsRepair\": bool, \"reason\": string, \"studentPage\": string, \"solution\": string, \"plannedItems\": [{\"number\": int, \"studentText\": string, \"answer\": string, \"completedSentence\": string}], \"warnings\": [string]}");
        user.AppendLine("If nothing needs repair, return needsRepair false and leave studentPage, solution and plannedItems empty.");
        user.AppendLine();
        user.AppendLine("Student page:");
        user.AppendLine(output.StudentPage?.Trim());
        user.AppendLine();
        user.AppendLine("Solution:");
        user.AppendLine(output.Solution?.Trim());
        var userPrompt = user.ToString().Trim();
        return new PromptPackage
        {
            SystemPrompt = system,
            UserPrompt = userPrompt,
            FullPromptPreview = system + Environment.NewLine + Environment.NewLine + userPrompt,
            MaxOutputTokens = MaxReviewOutputTokens,
            EstimatedInputTokens = (system.Length + userPrompt.Length + 3) / 4,
        };
    }

    private static void ApplyReview(FillInTheGapAiQualityPassResult result, string outputText)
    {
        var start = outputText.IndexOf('{');
        var end = outputText.LastIndexOf('}');
        ReviewResponse? review = null;
        if (start >= 0 && end > start)
        {
            try
            {
                review = JsonSerializer.Deserialize<ReviewResponse>(outputText[start..(end + 1)], JsonOptions);
            }
            catch (JsonException)
            {
                review = null;
            }
        }

        if (review is null)
        {
            result.Failed = true;
            result.Reason = "Quality pass output was not valid JSON.";
            return;
        }

        result.Parsed = true;
        result.NeedsRepair = review.NeedsRepair;
        result.Reason = review.Reason ?? string.Empty;
        result.StudentPage = review.StudentPage ?? string.Empty;
        result.Solution = review.Solution ?? string.Empty;
        result.PlannedItems = review.PlannedItems ?? new List<FillInTheGapPlannedItem>();
        result.Warnings = (review.Warnings ?? new List<string>()).Where(static warning => !string.IsNullOrWhiteSpace(warning)).ToList();
    }

    private static string ResolveTargetLanguage(AiTaskRequest request)
    {
        foreach (var value in new[]
        {
            request.ResolvedTargetLanguage,
            request.Parameters.GetValueOrDefault("ResolvedStudentTaskLanguage"),
            request.ResolvedStudentInstructionLanguage,
            request.InstructionLanguage,
        })
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static void AppendIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    private sealed class ReviewResponse
    {
        public bool NeedsRepair { get; set; }

        public string? Reason { get; set; }

        public string? StudentPage { get; set; }

        public string? Solution { get; set; }

        public List<FillInTheGapPlannedItem>? PlannedItems { get; set; }

        public List<string>? Warnings { get; set; }
    }
}
