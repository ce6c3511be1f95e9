/*
 * Estimates the size of a rendered material prompt and warns when an ordinary material prompt
 * without source material grows too large. Analyze joins the system, developer and user prompts
 * with newlines and estimates tokens as the length divided by four. It also lists the five largest
 * non-empty sections by character count and asks BuildWarning for a message. A warning is produced
 * only for MaterialDraft or FillInTheGap requests that have no non-empty source material section
 * and exceed 7,000 estimated tokens.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public sealed class PromptBudgetAnalyzer
{
    /// <summary>
    /// The comparison below is less-than-or-equal, so exactly 7,000 estimated tokens produces no
    /// warning.
    /// </summary>
    private const int OrdinaryNoSourceMaterialPromptWarningTokens = 7_000;

    public PromptBudgetDiagnostics Analyze(
        MaterialPromptSpec spec,
        string renderedUserPrompt,
        AiTaskRequest request)
    {
        // renderedUserPrompt is not checked for null; string.Join treats a null element as empty.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(request);

        var fullText = string.Join(
            Environment.NewLine,
            [spec.SystemPrompt, spec.DeveloperPrompt, renderedUserPrompt]);
        // Blank sections are skipped, and only the top five by character count are kept, largest
        // first.
        var sections = spec.Sections
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .Select(section => new PromptSectionBudgetDiagnostic
            {
                Name = section.Name,
                ApproximateCharCount = section.Content.Length,
                ApproximateTokenCount = EstimateTokens(section.Content)
            })
            .OrderByDescending(section => section.ApproximateCharCount)
            .Take(5)
            .ToList();
        // The total is estimated from the joined text, newline separators included, rather than by
        // summing the section estimates.
        var tokenCount = EstimateTokens(fullText);
        return new PromptBudgetDiagnostics
        {
            ApproximateCharCount = fullText.Length,
            ApproximateTokenCount = tokenCount,
            LargestSections = sections,
            Warning = BuildWarning(spec, request, tokenCount)
        };
    }

    private static string BuildWarning(MaterialPromptSpec spec, AiTaskRequest request, int tokenCount)
    {
        if (request.TaskKind is not AiTaskKind.MaterialDraft
            and not AiTaskKind.FillInTheGap)
        {
            return string.Empty;
        }

        // A non-empty section named SOURCE MATERIAL or PRIMARY SOURCE MATERIAL (matched
        // case-insensitively) suppresses the warning at any size. Without one, 28,004 characters
        // give 7,001 tokens and trigger the warning.
        if (spec.Sections.Any(section => (string.Equals(section.Name, "SOURCE MATERIAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.Name, "PRIMARY SOURCE MATERIAL", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrWhiteSpace(section.Content))
            || tokenCount <= OrdinaryNoSourceMaterialPromptWarningTokens)
        {
            return string.Empty;
        }

        return "Ordinary material prompt exceeds the Stage 1 target budget; consider moving reusable instructions into a profile-specific builder.";
    }

    /// <summary>
    /// Integer division floored at 1 for non-blank text: 3 characters give 1, 10 give 2, and
    /// whitespace-only text gives 0.
    /// </summary>
    private static int EstimateTokens(string value)
        => string.IsNullOrWhiteSpace(value)
            ? 0
            : Math.Max(1, value.Length / 4);
}

/// <summary>
/// Result of Analyze. Warning is empty when nothing exceeds the budget.
/// </summary>
public sealed class PromptBudgetDiagnostics
{
    public int ApproximateCharCount { get; init; }
    public int ApproximateTokenCount { get; init; }
    public IReadOnlyList<PromptSectionBudgetDiagnostic> LargestSections { get; init; } =
        Array.Empty<PromptSectionBudgetDiagnostic>();
    public string Warning { get; init; } = string.Empty;
}

public sealed class PromptSectionBudgetDiagnostic
{
    public string Name { get; init; } = string.Empty;
    public int ApproximateCharCount { get; init; }
    public int ApproximateTokenCount { get; init; }
}
