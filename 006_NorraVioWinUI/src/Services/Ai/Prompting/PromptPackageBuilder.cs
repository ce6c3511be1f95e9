/*
 * Turns a material prompt spec, a task request and a context bundle into a ready-to-send prompt
 * package with size estimates and diagnostics. The user prompt is rendered from the spec's
 * sections, and the developer prompt comes from the context policy, with a correctness paragraph
 * added for factual task kinds. The final language contract may then be appended to the user
 * prompt. After that the budget analyzer and a local quarter-of-length heuristic produce the token
 * figures stored beside the prompt text and contract ids. The request's final resolved language
 * contract must be set before Build is called, or it throws.
 */
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public sealed class PromptPackageBuilder
{
    private readonly PromptRenderer _renderer;
    private readonly PromptBudgetAnalyzer _budgetAnalyzer;

    /// <summary>
    /// Uses default collaborators; the other constructor lets callers pass their own renderer and
    /// analyzer.
    /// </summary>
    public PromptPackageBuilder()
        : this(new PromptRenderer(), new PromptBudgetAnalyzer())
    {
    }

    public PromptPackageBuilder(PromptRenderer renderer, PromptBudgetAnalyzer budgetAnalyzer)
    {
        _renderer = renderer;
        _budgetAnalyzer = budgetAnalyzer;
    }

    /// <summary>
    /// Order matters: the user prompt is fully assembled, including any appended language contract,
    /// before the preview and budget are computed, so both reflect the text actually sent.
    /// </summary>
    public PromptPackage Build(
        MaterialPromptSpec spec,
        AiTaskRequest request,
        ContextBundle contextBundle,
        string profileId = "")
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(contextBundle);

        var userPrompt = _renderer.RenderUserPrompt(spec);
        var developerPrompt = UntrustedAiContentPolicy.Apply(spec.DeveloperPrompt, contextBundle);
        if (FactualQualityContract.Applies(request.TaskKind))
        {
            developerPrompt += Environment.NewLine +
                               "Use factually correct definitions and preserve conceptual correctness. Do not use examples that contradict the concept being taught. Prefer correctness over stylistic fluency. Do not present uncertainty as certainty. Where supplied source material is authoritative for the task, remain faithful to it.";
        }

        // Fails fast rather than building a package whose language fields would be empty.
        var finalLanguageContract = request.FinalResolvedLanguageContract
            ?? throw new InvalidOperationException("FinalResolvedLanguageContract must be resolved before prompt package construction.");
        // Falls back to an empty source when the resolution map has no "TeacherFacingLanguage"
        // entry.
        var teacherFacingLanguageSource = finalLanguageContract.ResolutionSources.TryGetValue("TeacherFacingLanguage", out var source)
            ? source
            : string.Empty;
        // The marker check is ordinal and case-sensitive, so a section already titled exactly
        // "FINAL LANGUAGE CONTRACT" suppresses a second copy. A lower-case variant would not.
        if (spec.IncludeDiagnosticLanguageContract &&
            !userPrompt.Contains("FINAL LANGUAGE CONTRACT", StringComparison.Ordinal))
        {
            // Trailing whitespace is trimmed first so exactly one blank line separates the prompt
            // from the contract text.
            userPrompt = userPrompt.TrimEnd()
                + Environment.NewLine
                + Environment.NewLine
                + finalLanguageContract.ToDiagnosticText();
        }

        // System, developer and user prompts are joined with blank lines, and the length of this
        // string is reported as the profile character count.
        var fullPromptPreview = spec.SystemPrompt + Environment.NewLine + Environment.NewLine + developerPrompt + Environment.NewLine + Environment.NewLine + userPrompt;
        var budget = _budgetAnalyzer.Analyze(spec, userPrompt, request);
        // The same bundle estimate fills both ContextTokens and SourceContextTokens.
        var contextTokens = contextBundle.TotalEstimatedTokens;
        // Only spec sections whose names match one of these titles, ignoring case, are summed.
        // Each matching section counts, even if two share a name.
        var schemaRulesTokens = EstimateSectionTokens(spec, "FILL-IN-THE-GAP FORMAT", "FORMAT", "RULES", "DIDACTIC CONTRACT", "FOCUS CONTRACT", "TEACHER LANGUAGE");

        return new PromptPackage
        {
            SystemPrompt = spec.SystemPrompt,
            DeveloperPrompt = developerPrompt,
            UserPrompt = userPrompt,
            FullPromptPreview = fullPromptPreview,
            EstimatedInputTokens = budget.ApproximateTokenCount,
            MaxOutputTokens = ResolveMaxOutputTokens(request),
            ContainsStudentData = request.ContainsStudentData,
            ContainsExternalContext = contextBundle.Items.Exists(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded),
            Attachments = request.Attachments,
            SystemDeveloperTaskTokens = EstimateTokens(spec.SystemPrompt + Environment.NewLine + developerPrompt),
            ContextTokens = contextTokens,
            SchemaRulesTokens = schemaRulesTokens,
            SourceContextTokens = contextTokens,
            ExcludedContextItemsNotSent = contextBundle.Items.Count(item => item.InclusionDecision == ContextInclusionDecision.NotIncluded),
            PromptBudgetWarning = budget.Warning,
            PromptFragmentsIncluded = spec.Sections.Count == 0
                ? Array.Empty<string>()
                : ["MaterialPromptProfile", spec.InputContract.Id, spec.OutputContract.Id, spec.ParserContract.Id, spec.ValidationPolicy.Id, spec.RepairPolicy.Id, spec.RendererContract.Id, spec.DiagnosticsContract.Id],
            MaterialPromptProfileSelected = true,
            MaterialPromptLegacySelected = false,
            MaterialPromptProfileId = profileId,
            MaterialPromptProfileInputContractId = spec.InputContract.Id,
            MaterialPromptProfileOutputContractId = spec.OutputContract.Id,
            MaterialPromptProfileParserContractId = spec.ParserContract.Id,
            MaterialPromptProfileValidationPolicyId = spec.ValidationPolicy.Id,
            MaterialPromptProfileRepairPolicyId = spec.RepairPolicy.Id,
            MaterialPromptProfileRendererContractId = spec.RendererContract.Id,
            MaterialPromptProfileDiagnosticsContractId = spec.DiagnosticsContract.Id,
            MaterialPromptProfileCharCount = fullPromptPreview.Length,
            MaterialPromptProfileApproxTokenCount = budget.ApproximateTokenCount,
            MaterialPromptProfileLargestSections = string.Join("; ", budget.LargestSections.Select(section => $"{section.Name}={section.ApproximateTokenCount}t/{section.ApproximateCharCount}c")),
            ExplicitOutputLanguageRequested = request.FinalResolvedLanguageContract?.ExplicitOverrides.HasAny == true,
            ExplicitOutputLanguage = request.FinalResolvedLanguageContract?.ExplicitOverrides.AllOutputLanguage ?? string.Empty,
            OutputLanguageOverrideApplied = request.FinalResolvedLanguageContract?.ExplicitOverrides.HasAny == true,
            OutputLanguageOverrideSource = request.FinalResolvedLanguageContract?.ExplicitOverrides.HasAny == true ? "FinalResolvedLanguageContract" : string.Empty,
            TeacherFacingLanguageResolved = request.FinalResolvedLanguageContract?.TeacherFacingLanguage ?? string.Empty,
            TeacherFacingLanguageSource = teacherFacingLanguageSource,
            TeacherFacingLanguagePromptBlockIncluded = true
        };
    }

    /// <summary>
    /// Inline assist takes its budget from request parameters only when "InlineAssist" parses as
    /// true and "SparkleOutputBudget" parses as an invariant-culture integer. For example "0" or
    /// "-5" becomes 1, while a non-numeric value falls through to the task-kind table.
    /// </summary>
    private static int ResolveMaxOutputTokens(AiTaskRequest request)
    {
        if (request.Parameters.TryGetValue("InlineAssist", out var inlineAssist) &&
            bool.TryParse(inlineAssist, out var isInlineAssist) &&
            isInlineAssist &&
            request.Parameters.TryGetValue("SparkleOutputBudget", out var budgetValue) &&
            int.TryParse(budgetValue, System.Globalization.CultureInfo.InvariantCulture, out var budget))
        {
            return Math.Max(1, budget);
        }

        // Every task kind, listed or not, currently yields 4096.
        return request.TaskKind switch
        {
            AiTaskKind.WorksheetDraft => 4096,
            AiTaskKind.LessonPlanDraft or AiTaskKind.WorksheetToLessonPlan => 4096,
            AiTaskKind.TeachingMaterialReview or AiTaskKind.StudentWorkFeedbackDraft => 4096,
            _ => 4096
        };
    }

    /// <summary>
    /// Sums the heuristic estimate over the selected sections; if none match, the result is 0.
    /// </summary>
    private static int EstimateSectionTokens(MaterialPromptSpec spec, params string[] names)
    {
        return spec.Sections
            .Where(section => names.Any(name => string.Equals(section.Name, name, StringComparison.OrdinalIgnoreCase)))
            .Sum(section => EstimateTokens(section.Content));
    }

    /// <summary>
    /// A quarter of the character count, at least 1 for non-blank text. For example 10 chars gives
    /// 2, 3 chars gives 1, and blank or null gives 0.
    /// </summary>
    private static int EstimateTokens(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? 0 : Math.Max(1, value.Length / 4);
    }
}
