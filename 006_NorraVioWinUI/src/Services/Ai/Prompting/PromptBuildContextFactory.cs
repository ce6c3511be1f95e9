/*
 * Collects everything a prompt builder needs for one request into an init-only PromptBuildContext.
 * Create takes the request's final language contract, or falls back to the legacy resolver, and
 * derives the student, teacher and instruction languages from it. It builds audience and
 * task-intent summaries from request fields and parameters. Context items are split by
 * IsEnvironmentItem into a source summary and an environment summary; both skip NotIncluded items
 * and format at most eight items each, and the environment summary also appends classroom and
 * schedule fields from the request.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

/// <summary>
/// The defaults, including German for all three languages, apply only when the context is created
/// without the factory.
/// </summary>
public sealed class PromptBuildContext
{
    public AiTaskRequest Request { get; init; } = new();
    public ResolvedLanguageContract? LanguageContract { get; init; }
    public AiOutputPartOptions OutputParts { get; init; } = new(true, false, false, false);
    public string StudentTaskLanguage { get; init; } = "German";
    public string TeacherFacingLanguage { get; init; } = "German";
    public string InstructionLanguage { get; init; } = "German";
    public string SubjectName { get; init; } = string.Empty;
    public string TargetAudienceSummary { get; init; } = string.Empty;
    public string TaskIntentSummary { get; init; } = string.Empty;
    public bool IsForeignLanguageExercise { get; init; }
    public bool IsRepairMode { get; init; }
    public IReadOnlyList<ContextBundleItem> ContextItems { get; init; } = Array.Empty<ContextBundleItem>();
    public string SourceMaterialSummary { get; init; } = string.Empty;
    public string EnvironmentSummary { get; init; } = string.Empty;
}

public static class PromptBuildContextFactory
{
    public static PromptBuildContext Create(AiTaskRequest request, ContextBundle contextBundle)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(contextBundle);

        // The legacy resolver is used only when the request has no final contract, and it receives
        // the request itself.
        var resolvedLanguageContract = request.FinalResolvedLanguageContract
            ?? AuthoritativeLanguageContractResolver.ResolveLegacyRequestAndApply(request);
        // Three education modes count as a foreign-language exercise: ForeignLanguageExercise,
        // MixedCurriculumLanguage and ClassroomLanguageInstructional.
        return new PromptBuildContext
        {
            Request = request,
            LanguageContract = resolvedLanguageContract,
            OutputParts = AiOutputPartOptions.FromRequest(request),
            StudentTaskLanguage = resolvedLanguageContract.MaterialContentLanguage,
            TeacherFacingLanguage = resolvedLanguageContract.TeacherFacingLanguage,
            InstructionLanguage = resolvedLanguageContract.StudentInstructionLanguage,
            SubjectName = FirstNonEmpty(request.Subject, "General"),
            TargetAudienceSummary = BuildAudienceSummary(request),
            TaskIntentSummary = BuildTaskIntentSummary(request),
            IsForeignLanguageExercise = resolvedLanguageContract.LanguageEducationMode is
                NorraVio.WinUI.Models.Ai.LanguageEducationMode.ForeignLanguageExercise
                or NorraVio.WinUI.Models.Ai.LanguageEducationMode.MixedCurriculumLanguage
                or NorraVio.WinUI.Models.Ai.LanguageEducationMode.ClassroomLanguageInstructional,
            IsRepairMode = request.IsRepairAttempt,
            ContextItems = contextBundle.Items,
            SourceMaterialSummary = BuildSourceMaterialSummary(contextBundle),
            EnvironmentSummary = BuildEnvironmentSummary(request, contextBundle)
        };
    }

    /// <summary>
    /// Values are trimmed, blanks are dropped, and case-insensitive duplicates keep the first one
    /// seen: "Grade 1" and "grade 1" yield "Grade 1". If nothing remains, the result is
    /// "Unspecified classroom group".
    /// </summary>
    private static string BuildAudienceSummary(AiTaskRequest request)
    {
        var parts = new[]
            {
                request.TargetGroup,
                request.GradeLevel,
                request.ApproximateAgeRange,
                request.PerformanceLevel,
                request.DifficultyLevel
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return parts.Count == 0 ? "Unspecified classroom group" : string.Join(", ", parts);
    }

    /// <summary>
    /// Precedence runs from the wizard title down to the output format. The enum name is the last
    /// fallback, so the result is empty only if every value is blank.
    /// </summary>
    private static string BuildTaskIntentSummary(AiTaskRequest request)
        => FirstNonEmpty(
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "TextComprehensionTaskType"),
            request.OutputFormat,
            request.TaskKind.ToString());

    /// <summary>
    /// The eight-item limit is applied before formatting, so later included items are left out of
    /// the summary rather than truncated.
    /// </summary>
    private static string BuildSourceMaterialSummary(ContextBundle contextBundle)
    {
        var rows = contextBundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Where(item => !IsEnvironmentItem(item))
            .Take(8)
            .Select(FormatContextItem)
            .Where(row => !string.IsNullOrWhiteSpace(row))
            .ToList();
        return string.Join(Environment.NewLine, rows);
    }

    /// <summary>
    /// The environment items come first, followed by request fields in a fixed order. The final
    /// case-insensitive Distinct keeps the first occurrence of any repeated row.
    /// </summary>
    private static string BuildEnvironmentSummary(AiTaskRequest request, ContextBundle contextBundle)
    {
        var rows = contextBundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Where(IsEnvironmentItem)
            .Take(8)
            .Select(FormatContextItem)
            .Where(row => !string.IsNullOrWhiteSpace(row))
            .ToList();
        AddIfPresent(rows, "Classroom", request.ClassroomName);
        AddIfPresent(rows, "Sequence", request.SequenceTitle);
        AddIfPresent(rows, "Lesson", request.LessonTitle);
        AddIfPresent(rows, "Institution", request.InstitutionType);
        AddIfPresent(rows, "School year", request.SchoolYear);
        AddIfPresent(rows, "Term", request.Term);
        return string.Join(Environment.NewLine, rows.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The three listed source types are never treated as environment, even when their Area
    /// matches. Otherwise matching is a case-insensitive substring test, so an Area of "Lesson" or
    /// "Classroom notes" qualifies.
    /// </summary>
    private static bool IsEnvironmentItem(ContextBundleItem item)
        => item.SourceType is not ("ExternalDocument" or "Note" or "TeacherMaterial")
            && (item.Area.Contains("classroom", StringComparison.OrdinalIgnoreCase)
                || item.Area.Contains("sequence", StringComparison.OrdinalIgnoreCase)
                || item.Area.Contains("lesson", StringComparison.OrdinalIgnoreCase)
                || item.RoleHint.Contains("environment", StringComparison.OrdinalIgnoreCase)
                || item.RoleHint.Contains("profile", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank status and an empty preview give "- Worksheet: content status unknown. metadata only
    /// or no preview available". The preview is included in full, without shortening.
    /// </summary>
    private static string FormatContextItem(ContextBundleItem item)
    {
        var state = string.IsNullOrWhiteSpace(item.ContentStatus) ? "content status unknown" : item.ContentStatus.Trim();
        var preview = string.IsNullOrWhiteSpace(item.Preview)
            ? "metadata only or no preview available"
            : item.Preview.Trim();
        return $"- {item.DisplayName.Trim()}: {state}. {preview}";
    }

    /// <summary>
    /// Adds a labelled row only for a non-blank value, trimmed, in the same "- label: value" shape
    /// as the item rows.
    /// </summary>
    private static void AddIfPresent(List<string> rows, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            rows.Add($"- {label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Returns the stored value untrimmed; FirstNonEmpty trims it when it is chosen.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
