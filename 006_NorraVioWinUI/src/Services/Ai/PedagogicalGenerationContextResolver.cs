using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Builds the pedagogical frame of a text-producing request. A context already attached to the
/// request wins; otherwise it is read from the request fields and the focus parameters. Learner
/// level evidence is ranked: a known vocabulary inventory, then the learning year, then the grade.
/// </summary>
public static class PedagogicalGenerationContextResolver
{
    public static PedagogicalGenerationContext Resolve(AiTaskRequest request, ContextBundle contextBundle)
    {
        // An attached context is returned as-is, not merged with the request fields.
        if (request.PedagogicalContext is not null)
        {
            return request.PedagogicalContext;
        }

        // Only the first non-empty source supplies primary targets; lower-ranked sources are then
        // ignored entirely.
        var primaryTargets = SplitTargets(FirstNonEmpty(
            GetParameter(request, "PrimaryDidacticTarget"),
            GetParameter(request, "TargetGrammar"),
            GetParameter(request, "Focus"),
            request.ItemsText));
        // Secondary targets that also appear as primary ones are dropped, compared
        // case-insensitively.
        return new PedagogicalGenerationContext
        {
            Subject = request.Subject,
            Grade = ParseFirstNumber(request.GradeLevel),
            GradeLevel = request.GradeLevel,
            SchoolType = request.InstitutionType,
            CourseLevel = request.PerformanceLevel,
            LanguageLearningYear = ParseFirstNumber(GetParameter(request, "LearningYear")),
            CurriculumContext = GetParameter(request, "CurriculumContext"),
            SequenceContext = request.SequenceTitle,
            LessonContext = FirstNonEmpty(request.LessonTitle, request.LearningObjective),
            ClassroomContext = request.ClassroomName,
            PublisherPackId = GetParameter(request, "PublisherPackId"),
            PrimaryTargets = primaryTargets,
            SecondaryTargets = SplitTargets(GetParameter(request, "SecondaryDidacticTargets"))
                .Where(target => !primaryTargets.Contains(target, StringComparer.OrdinalIgnoreCase))
                .ToList()
        };
    }

    public static LanguageDifficultyFramework ResolveLanguageDifficulty(AiTaskRequest request, PedagogicalGenerationContext context)
    {
        var mode = request.FinalResolvedLanguageContract?.LanguageEducationMode;
        var isForeignLanguage = mode is LanguageEducationMode.ForeignLanguage or LanguageEducationMode.EarlyForeignLanguage
            or LanguageEducationMode.BeginnerForeignLanguage or LanguageEducationMode.GeneralForeignLanguage
            or LanguageEducationMode.ForeignLanguageExercise or LanguageEducationMode.AdditionalLanguage or LanguageEducationMode.MixedCurriculumLanguage;
        var year = context.LanguageLearningYear;
        // A learning year, even 0 or negative, rules out the grade fallback. Years 3 and 4, or 0
        // and below, fall in neither stage and get the intermediate levels.
        var lower = year is > 0 and <= 2 || (year is null && context.Grade is > 0 and <= 6);
        var upper = year is >= 5 || (year is null && context.Grade is >= 11);
        // Known vocabulary only changes the label; the stage flags still come from year and grade.
        var source = context.LanguageProfile.KnownVocabulary.Count > 0
            ? "known vocabulary inventory"
            : year is not null ? $"learning year {year.Value}" : context.Grade is not null ? $"grade {context.Grade.Value} estimate" : "conservative default estimate";
        return new LanguageDifficultyFramework
        {
            IsForeignLanguageLearning = isForeignLanguage,
            IsLowerOrDevelopingStage = lower,
            IsUpperOrAdvancedStage = upper,
            LexicalCeilingSource = source,
            LexicalLevel = lower ? "basic, high-frequency everyday vocabulary" : upper ? "broad vocabulary including subject terms" : "intermediate everyday and topic vocabulary",
            SyntaxLevel = lower ? "short main clauses with simple connectors" : upper ? "varied sentence structures" : "main clauses with common subordinate clauses"
        };
    }

    /// <summary>
    /// Returns the functional contrast a target names ("A vs B"), or the contrast a past-perfect
    /// target implies; null when no contrast applies.
    /// </summary>
    public static string? ResolveContrast(PedagogicalGenerationContext context)
    {
        foreach (var target in context.PrimaryTargets)
        {
            // The lazy first group splits at the first separator, e.g. "A or B or C" gives "A vs.
            // B or C". Separators need whitespace on both sides, and the first target yielding a
            // contrast wins.
            var match = Regex.Match(target, @"(.+?)\s+(?:vs\.?|versus|oder|or)\s+(.+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return $"{match.Groups[1].Value.Trim()} vs. {match.Groups[2].Value.Trim()}";
            }

            if (target.Contains("past perfect", StringComparison.OrdinalIgnoreCase))
            {
                return "past perfect vs. simple past";
            }
        }

        return null;
    }

    /// <summary>
    /// Duplicates are removed case-insensitively, keeping the first spelling; entries are trimmed
    /// and empty ones dropped.
    /// </summary>
    private static IReadOnlyList<string> SplitTargets(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    private static int? ParseFirstNumber(string? value)
    {
        // Takes the first one or two digits: "Grade 10" gives 10, "123" gives 12, "Year 7/8" gives
        // 7.
        var match = Regex.Match(value ?? string.Empty, @"\d{1,2}");
        return match.Success ? int.Parse(match.Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Absent or blank values become null; others are trimmed.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
