/*
 * Turns a parsed AI lesson plan into lesson plan rows for one lesson. Phases with a type, title or
 * activity text each become a row with consecutive sort order and a running minute range. Homework
 * becomes a final row, and a diagnostics object compares planned minutes with the expected lesson
 * length. Unstructured output is kept as a single truncated draft row instead. Text fields are
 * trimmed, and activity text is capped at 2000 characters.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

public sealed class LessonPlanAiOutputMapper
{
    /// <summary>
    /// Longer activity texts are cut to 1997 characters plus "...".
    /// </summary>
    private const int MaxActivityLength = 2000;

    /// <summary>
    /// Same rows as the diagnostics variant, called with no expected duration; the diagnostics are
    /// discarded.
    /// </summary>
    public IReadOnlyList<LessonPlanItem> MapStructuredOutput(
        AiStructuredLessonPlanOutput output,
        string lessonId,
        int startSortOrder)
    {
        return MapStructuredOutputWithDiagnostics(output, lessonId, startSortOrder).Rows;
    }

    /// <summary>
    /// An expectedDurationMinutes of 0 or less lets the output's EstimatedDurationMinutes stand in
    /// when judging completeness.
    /// </summary>
    public LessonPlanMappingResult MapStructuredOutputWithDiagnostics(
        AiStructuredLessonPlanOutput output,
        string lessonId,
        int startSortOrder,
        int expectedDurationMinutes = 0)
    {
        List<LessonPlanItem> rows = [];
        // Running clock in minutes; only phases with a positive duration advance it.
        int currentTime = 0;

        // Phases with only notes, materials or a duration are dropped, and BuildDiagnostics
        // reapplies the same filter when summing minutes.
        List<AiStructuredLessonPhase> phases = output.Phases.Where(HasPhaseContent).ToList();
        foreach (AiStructuredLessonPhase phase in phases)
        {
            int duration = phase.DurationMinutes is > 0 ? phase.DurationMinutes.Value : 0;
            // Sort order counts rows already added, so orders run without gaps from
            // startSortOrder. Example durations 10, none, 15 give time marks "0-10 min", empty,
            // "10-25 min".
            LessonPlanItem row = CreateBaseRow(lessonId, startSortOrder + rows.Count);
            row.TimeMark = duration > 0 ? $"{currentTime}-{currentTime + duration} min" : string.Empty;
            row.Stage = FirstNonEmpty(phase.PhaseType, phase.Title, "Lesson phase");
            row.Activity = BuildActivity(phase);
            // An explicit Material string wins; otherwise non-blank titles are joined with " & ",
            // and a missing list leaves the field empty.
            row.Material = FirstNonEmpty(phase.Material, phase.MaterialTitles is { Count: > 0 }
                ? string.Join(" & ", phase.MaterialTitles.Where(title => !string.IsNullOrWhiteSpace(title)).Select(title => title.Trim()))
                : null);
            row.SocialForm = FirstNonEmpty(phase.SocialForm);
            row.SoldeRends = FirstNonEmpty(phase.SoldeRends);
            rows.Add(row);

            if (duration > 0)
            {
                currentTime += duration;
            }
        }

        // The homework row has no time mark and takes the next sort order after the phases.
        if (!string.IsNullOrWhiteSpace(output.Homework))
        {
            LessonPlanItem row = CreateBaseRow(lessonId, startSortOrder + rows.Count);
            row.Stage = "Homework";
            row.Activity = output.Homework.Trim();
            rows.Add(row);
        }

        LessonPlanPhaseMappingDiagnostics diagnostics = BuildDiagnostics(output, phases.Count, rows.Count, expectedDurationMinutes);
        return new LessonPlanMappingResult { Rows = rows, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Keeps the whole raw text as one row, trimmed and capped at MaxActivityLength.
    /// </summary>
    public LessonPlanItem MapFallbackOutput(string rawOutput, string lessonId, int sortOrder)
    {
        LessonPlanItem row = CreateBaseRow(lessonId, sortOrder);
        row.Stage = "AI Draft";
        row.Activity = Truncate(rawOutput, MaxActivityLength);
        return row;
    }

    /// <summary>
    /// Each row gets a fresh 32-hex-digit id and identical created and updated UTC timestamps.
    /// </summary>
    private static LessonPlanItem CreateBaseRow(string lessonId, int sortOrder)
    {
        DateTime now = DateTime.UtcNow;
        return new LessonPlanItem
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonId = lessonId,
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Notes alone do not make a phase count.
    /// </summary>
    private static bool HasPhaseContent(AiStructuredLessonPhase phase)
    {
        return !string.IsNullOrWhiteSpace(phase.PhaseType) ||
               !string.IsNullOrWhiteSpace(phase.Title) ||
               !string.IsNullOrWhiteSpace(phase.Activity) ||
               !string.IsNullOrWhiteSpace(phase.TeacherActivity) ||
               !string.IsNullOrWhiteSpace(phase.StudentActivity);
    }

    /// <summary>
    /// Title and activity stay unlabelled, while teacher, student and notes lines carry prefixes;
    /// blank parts are skipped and lines are joined with the platform newline before the cap.
    /// </summary>
    private static string BuildActivity(AiStructuredLessonPhase phase)
    {
        List<string> parts = [];
        AddPart(parts, phase.Title);
        AddPart(parts, phase.Activity);
        AddLabelledPart(parts, "Teacher", phase.TeacherActivity);
        AddLabelledPart(parts, "Students", phase.StudentActivity);
        AddLabelledPart(parts, "Notes", phase.Notes);
        return Truncate(string.Join(Environment.NewLine, parts), MaxActivityLength);
    }

    private static LessonPlanPhaseMappingDiagnostics BuildDiagnostics(
        AiStructuredLessonPlanOutput output,
        int parsedPhaseCount,
        int mappedItemCount,
        int expectedDurationMinutes)
    {
        // An explicit expected duration wins over the model's estimate; with neither, coverage is
        // 0 and no incomplete flag is set.
        int expectedMinutes = expectedDurationMinutes > 0
            ? expectedDurationMinutes
            : output.EstimatedDurationMinutes ?? 0;
        int mappedDurationSum = output.Phases
            .Where(HasPhaseContent)
            .Sum(phase => phase.DurationMinutes is > 0 ? phase.DurationMinutes.Value : 0);
        double coverage = expectedMinutes > 0 ? (double)mappedDurationSum / expectedMinutes : 0;
        // Only lessons of at least 30 expected minutes are judged: one phase or less, or under
        // half the minutes planned, marks them incomplete. Example: 45 expected, 20 planned, 20 <
        // 22.5, so incomplete with coverage 0.44.
        bool incomplete = expectedMinutes >= 30 && (parsedPhaseCount <= 1 || mappedDurationSum < expectedMinutes * 0.5);
        string warning = "";
        if (parsedPhaseCount > 1 && mappedItemCount == 1)
        {
            warning = "Parsed multiple lesson phases but mapped only one row.";
        }
        else if (incomplete && expectedMinutes > 0)
        {
            warning = $"Generated lesson plan appears incomplete: only {mappedDurationSum} minutes of {expectedMinutes} minutes were planned.";
        }

        // IncompleteWarning is also set whenever a warning text exists.
        return new LessonPlanPhaseMappingDiagnostics
        {
            ParsedPhaseCount = parsedPhaseCount,
            MappedItemCount = mappedItemCount,
            ExpectedDurationMinutes = expectedMinutes,
            MappedDurationSum = mappedDurationSum,
            DurationCoverageRatio = coverage,
            IncompleteWarning = incomplete || !string.IsNullOrWhiteSpace(warning),
            PhaseMappingWarning = warning
        };
    }

    private static void AddPart(List<string> parts, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) parts.Add(value.Trim());
    }

    private static void AddLabelledPart(List<string> parts, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add($"{label}: {value.Trim()}");
        }
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return string.Empty;
    }

    private static string Truncate(string value, int maxLength)
    {
        string normalized = value.Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 3)] + "...";
    }
}

/// <summary>
/// Rows and diagnostics default to empty, non-null values.
/// </summary>
public sealed class LessonPlanMappingResult
{
    public IReadOnlyList<LessonPlanItem> Rows { get; init; } = [];
    public LessonPlanPhaseMappingDiagnostics Diagnostics { get; init; } = new();
}

/// <summary>
/// DurationCoverageRatio is planned over expected minutes, and 0 when no expected length is known.
/// </summary>
public sealed class LessonPlanPhaseMappingDiagnostics
{
    public int ParsedPhaseCount { get; init; }
    public int MappedItemCount { get; init; }
    public int ExpectedDurationMinutes { get; init; }
    public int MappedDurationSum { get; init; }
    public double DurationCoverageRatio { get; init; }
    public bool IncompleteWarning { get; init; }
    public string PhaseMappingWarning { get; init; } = string.Empty;
}
