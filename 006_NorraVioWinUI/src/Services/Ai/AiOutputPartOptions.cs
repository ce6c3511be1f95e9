/*
 * Works out which document parts one AI task should produce from a request. For each flag it
 * prefers a string entry in the request's Parameters map and uses the request's own typed property
 * only as a fallback. FromRequest resolves every flag through GetBooleanParameter, trying alias
 * keys before the property. The resulting record then derives lists of required and optional part
 * names, comma-joined summaries of them through FormatParts, and a " + "-joined description of the
 * requested output. Didactic remarks are gated by two separate flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Resolved document parts for one AI task.
/// </summary>
public sealed record AiOutputPartOptions(
    bool IncludeStudentPage,
    bool IncludeSolutions,
    bool IncludeTeacherNotes,
    bool IncludeDidacticRemarks)
{
    /// <summary>
    /// Second gate for didactic remarks; it defaults to true, so only IncludeDidacticRemarks
    /// decides unless a request sets this false.
    /// </summary>
    public bool ProduceDidacticRemarks { get; init; } = true;

    public bool IncludeFocus { get; init; }

    public bool FocusVisibleToStudents { get; init; }

    /// <summary>
    /// True only when both flags are set, whereas OptionalParts and RequestedOutputFormat look at
    /// IncludeDidacticRemarks alone.
    /// </summary>
    public bool ShouldProduceDidacticRemarks =>
        IncludeDidacticRemarks && ProduceDidacticRemarks;

    /// <summary>
    /// Unselected flags become null and are filtered out, so with only IncludeSolutions set the
    /// list is ["Solution"]; a new list is built on every read.
    /// </summary>
    public IReadOnlyList<string> RequiredParts =>
        new[]
        {
            IncludeStudentPage ? "StudentPage" : null,
            IncludeSolutions ? "Solution" : null
        }
        .Where(static part => !string.IsNullOrWhiteSpace(part))
        .Cast<string>()
        .ToList();

    public IReadOnlyList<string> OptionalParts =>
        new[]
        {
            IncludeTeacherNotes ? "TeacherNotes" : null,
            IncludeFocus ? "Focus" : null,
            IncludeDidacticRemarks ? "DidacticRemarks" : null
        }
        .Where(static part => !string.IsNullOrWhiteSpace(part))
        .Cast<string>()
        .ToList();

    /// <summary>
    /// Example: both required flags set gives "StudentPage, Solution", and no flags set gives
    /// "None".
    /// </summary>
    public string RequiredPartsSummary => FormatParts(RequiredParts);

    public string OptionalPartsSummary => FormatParts(OptionalParts);

    public string RequestedOutputFormat
    {
        get
        {
            var parts = new List<string>();

            if (IncludeStudentPage) parts.Add("student page");
            if (IncludeSolutions) parts.Add("solution");
            if (IncludeTeacherNotes) parts.Add("teacher notes");
            // FocusVisibleToStudents only changes the wording here and has no effect when
            // IncludeFocus is false.
            if (IncludeFocus)
            {
                parts.Add(FocusVisibleToStudents
                    ? "student-visible focus"
                    : "teacher-only focus");
            }
            if (IncludeDidacticRemarks) parts.Add("didactic remarks");

            // Example: student page plus teacher-only focus yields "student page + teacher-only
            // focus".
            return parts.Count == 0
                ? "No output parts selected"
                : string.Join(" + ", parts);
        }
    }

    public static AiOutputPartOptions FromRequest(AiTaskRequest request)
    {
        // Each flag takes the first key whose value parses as a boolean, otherwise the request
        // property; "IncludeSolution" and "IncludeVocabulary" are alias keys checked after the
        // primary key.
        var options = new AiOutputPartOptions(
            GetBooleanParameter(request, "IncludeStudentPage") ?? request.IncludeStudentPage,
            GetBooleanParameter(request, "IncludeSolutions") ??
                GetBooleanParameter(request, "IncludeSolution") ??
                request.IncludeSolutions,
            GetBooleanParameter(request, "IncludeTeacherNotes") ?? request.IncludeTeacherNotes,
            GetBooleanParameter(request, "IncludeDidacticRemarks") ?? request.IncludeDidacticRemarks)
        {
            ProduceDidacticRemarks =
                GetBooleanParameter(request, "ProduceDidacticRemarks") ?? request.ProduceDidacticRemarks,
            IncludeFocus =
                GetBooleanParameter(request, "IncludeFocus") ??
                GetBooleanParameter(request, "IncludeVocabulary") ??
                request.IncludeFocus,
            FocusVisibleToStudents =
                GetBooleanParameter(request, "FocusVisibleToStudents") ?? request.FocusVisibleToStudents
        };

        return options;
    }

    /// <summary>
    /// Blank entries are dropped and duplicates are removed ignoring case, keeping the first
    /// spelling, so ["Focus", "focus", " "] gives "Focus".
    /// </summary>
    public static string FormatParts(IEnumerable<string> parts)
    {
        var cleaned = parts
            .Where(static part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return cleaned.Count == 0 ? "None" : string.Join(", ", cleaned);
    }

    private static bool? GetBooleanParameter(AiTaskRequest request, string key)
    {
        // A missing, blank or unparsable value yields null so the caller falls through to its next
        // source; bool.TryParse accepts "true" or "False" in any case but rejects "1" or "yes".
        if (!request.Parameters.TryGetValue(key, out var value) ||
            string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return bool.TryParse(value, out var parsed)
            ? parsed
            : null;
    }
}
