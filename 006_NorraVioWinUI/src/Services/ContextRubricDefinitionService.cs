/*
 * Maps a page tag to the context rubrics shown for that page, the rubric opened by default, and
 * the scope kind of context stored under each rubric. Every public method first normalizes the
 * tag, so "LessonPage", "lesson" and " Lesson " all select the same case. The keys GetRubrics
 * returns are the keys that GetDefaultRubricKey and GetScopeKindForRubric expect, and each default
 * key appears in that page's list. The class holds no state, so the methods can be called in any
 * order.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Key identifies the rubric in lookups such as GetScopeKindForRubric, and every rubric built here
/// uses the same text for Key and Title. IsExpanded gives the rubric's initial open state.
/// </summary>
public sealed record ContextRubricDefinition(
    string Key,
    string Title,
    bool IsExpanded);

public sealed class ContextRubricDefinitionService
{
    /// <summary>
    /// Returns the page's rubrics in the order written below, always with the workspace rubric
    /// first. A tag that matches no case after normalizing gets only Workspace and Recent Context.
    /// </summary>
    public IReadOnlyList<ContextRubricDefinition> GetRubrics(string pageTag)
    {
        // Rubrics named after the page's parent scopes (Classroom, Sequence, Lesson) start
        // collapsed, while the page's own rubrics start expanded.
        IReadOnlyList<ContextRubricDefinition> rubrics = NormalizeTag(pageTag) switch
        {
            "classroom" =>
            [
                new ContextRubricDefinition("Curricula", "Curricula", true),
                new ContextRubricDefinition("School Curricula", "School Curricula", true),
                new ContextRubricDefinition("General Notes", "General Notes", true),
                new ContextRubricDefinition("Sequences", "Sequences", true)
            ],
            "sequence" =>
            [
                new ContextRubricDefinition("Classroom", "Classroom", false),
                new ContextRubricDefinition("Learning Objectives", "Learning Objectives", true),
                new ContextRubricDefinition("Sources", "Sources", true),
                new ContextRubricDefinition("Lessons", "Lessons", true),
                new ContextRubricDefinition("Materials", "Materials", true)
            ],
            "lesson" =>
            [
                new ContextRubricDefinition("Classroom", "Classroom", false),
                new ContextRubricDefinition("Sequence", "Sequence", false),
                new ContextRubricDefinition("Learning Objectives", "Learning Objectives", true),
                new ContextRubricDefinition("Sources", "Sources", true),
                new ContextRubricDefinition("Materials", "Materials", true),
                new ContextRubricDefinition("Models", "Models", true),
                new ContextRubricDefinition("Neighbor Lessons", "Neighbor Lessons", true)
            ],
            "material" =>
            [
                new ContextRubricDefinition("Classroom", "Classroom", false),
                new ContextRubricDefinition("Sequence", "Sequence", false),
                new ContextRubricDefinition("Lesson", "Lesson", false),
                new ContextRubricDefinition("Sources", "Sources", true),
                new ContextRubricDefinition("Models", "Models", true)
            ],
            "worksheet" =>
            [
                new ContextRubricDefinition("Classroom", "Classroom", false),
                new ContextRubricDefinition("Sequence", "Sequence", false),
                new ContextRubricDefinition("Lesson", "Lesson", false),
                new ContextRubricDefinition("Objectives", "Objectives", true),
                new ContextRubricDefinition("Materials", "Materials", true),
                new ContextRubricDefinition("Solutions", "Solutions", true)
            ],
            "evaluation" =>
            [
                new ContextRubricDefinition("Classroom", "Classroom", false),
                new ContextRubricDefinition("Sequence", "Sequence", false),
                new ContextRubricDefinition("Worksheets", "Worksheets", true),
                new ContextRubricDefinition("Assignment", "Assignment", true),
                new ContextRubricDefinition("Solution", "Solution", true),
                new ContextRubricDefinition("Evaluation Standards", "Evaluation Standards", true),
                new ContextRubricDefinition("Student Work", "Student Work", true),
                new ContextRubricDefinition("Teaching Material", "Teaching Material", true)
            ],
            "settings" => [new ContextRubricDefinition("Application Context", "Application Context", true)],
            _ => [new ContextRubricDefinition("Recent Context", "Recent Context", true)]
        };

        var visibleRubrics = new List<ContextRubricDefinition>
        {
            new("workspace", "Workspace", true)
        };
        // The filter drops any key equal to "workspace" in any letter case, so the Workspace
        // rubric added first stays the only one with that key.
        visibleRubrics.AddRange(rubrics.Where(rubric => !IsWorkspaceRubric(rubric.Key)));

        return visibleRubrics.AsReadOnly();
    }

    /// <summary>
    /// Chooses the rubric selected when a page opens. Each value is a key in that page's GetRubrics
    /// list, and unknown tags fall back to "workspace", which GetRubrics always adds first.
    /// </summary>
    public string GetDefaultRubricKey(string pageTag)
    {
        return NormalizeTag(pageTag) switch
        {
            "classroom" => "General Notes",
            "sequence" => "Sources",
            "lesson" => "Learning Objectives",
            "material" => "Sources",
            "worksheet" => "Materials",
            "evaluation" => "Student Work",
            "settings" => "Application Context",
            _ => "workspace"
        };
    }

    /// <summary>
    /// Settings and any unknown tag both map to Global.
    /// </summary>
    public ContextScopeKind GetScopeKind(string pageTag)
    {
        return NormalizeTag(pageTag) switch
        {
            "classroom" => ContextScopeKind.Classroom,
            "sequence" => ContextScopeKind.Sequence,
            "lesson" => ContextScopeKind.Lesson,
            "material" => ContextScopeKind.Material,
            "worksheet" => ContextScopeKind.Worksheet,
            "evaluation" => ContextScopeKind.Evaluation,
            _ => ContextScopeKind.Global
        };
    }

    /// <summary>
    /// The workspace key wins on every page. Rubrics named after a parent scope map to that parent,
    /// and every other rubric maps to the page's own scope. For example, ("LessonPage", "Sequence")
    /// gives Sequence, and ("LessonPage", "Sources") gives Lesson.
    /// </summary>
    public ContextScopeKind GetScopeKindForRubric(string pageTag, string rubricKey)
    {
        if (IsWorkspaceRubric(rubricKey))
        {
            return ContextScopeKind.Workspace;
        }

        // Unlike the workspace check, these key comparisons are exact and case-sensitive, so
        // "classroom" on a sequence page maps to Sequence, not Classroom. On an evaluation page,
        // "Worksheets" maps to Worksheet.
        return NormalizeTag(pageTag) switch
        {
            "classroom" => ContextScopeKind.Classroom,
            "sequence" => rubricKey == "Classroom" ? ContextScopeKind.Classroom : ContextScopeKind.Sequence,
            "lesson" => rubricKey switch
            {
                "Classroom" => ContextScopeKind.Classroom,
                "Sequence" => ContextScopeKind.Sequence,
                _ => ContextScopeKind.Lesson
            },
            "material" => rubricKey switch
            {
                "Classroom" => ContextScopeKind.Classroom,
                "Sequence" => ContextScopeKind.Sequence,
                "Lesson" => ContextScopeKind.Lesson,
                _ => ContextScopeKind.Material
            },
            "worksheet" => rubricKey switch
            {
                "Classroom" => ContextScopeKind.Classroom,
                "Sequence" => ContextScopeKind.Sequence,
                "Lesson" => ContextScopeKind.Lesson,
                _ => ContextScopeKind.Worksheet
            },
            "evaluation" => rubricKey switch
            {
                "Classroom" => ContextScopeKind.Classroom,
                "Sequence" => ContextScopeKind.Sequence,
                "Worksheets" => ContextScopeKind.Worksheet,
                _ => ContextScopeKind.Evaluation
            },
            "settings" => ContextScopeKind.Global,
            _ => ContextScopeKind.Global
        };
    }

    private static bool IsWorkspaceRubric(string rubricKey)
    {
        return string.Equals(rubricKey, "workspace", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes every "Page" in any letter case, then trims and lower-cases, so "WorksheetPage"
    /// becomes "worksheet". A null tag throws NullReferenceException from Replace.
    /// </summary>
    private static string NormalizeTag(string pageTag)
    {
        return pageTag
            .Replace("Page", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToLowerInvariant();
    }
}
