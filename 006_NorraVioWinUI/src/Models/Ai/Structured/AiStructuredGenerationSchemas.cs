/*
 * Behavior-free property bags for structured output: teaching material review, student work
 * feedback, worksheets split into sections, lesson plans split into phases, and standalone
 * material. Strings and most lists have no initializer and stay null when not set. Only the
 * worksheet Sections and lesson Phases lists start empty.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.Structured;

/// <summary>
/// Holds several parallel lists of issues and suggestions; nothing here merges or deduplicates
/// them, so each one is read and written on its own.
/// </summary>
public sealed class AiStructuredTeachingMaterialReviewOutput
{
    public string Title { get; set; }
    public string ReviewFocus { get; set; }
    public string TargetType { get; set; }
    public string OverallAssessment { get; set; }
    public string Summary { get; set; }
    public List<string> Strengths { get; set; }
    public List<string> Issues { get; set; }
    public List<string> PossibleIssues { get; set; }
    public List<string> QuickFixes { get; set; }
    public List<string> ImprovementSuggestions { get; set; }
    public List<string> Suggestions { get; set; }
    public List<string> RevisionPlan { get; set; }
    public List<string> PriorityIssues { get; set; }
    public List<string> DifferentiationIdeas { get; set; }
    public List<string> AccessibilityNotes { get; set; }
    public List<string> AlignmentNotes { get; set; }
    public List<string> Warnings { get; set; }
    public string TeacherFeedback { get; set; }
}

/// <summary>
/// The SuggestedFeedbackPoints list and the SuggestedFeedbackText string are independent fields;
/// neither is built from the other here.
/// </summary>
public sealed class AiStructuredStudentWorkFeedbackOutput
{
    public string Summary { get; set; }
    public string DetailedErrorAnalysis { get; set; }
    public List<string> TaskCoverage { get; set; }
    public List<string> Strengths { get; set; }
    public List<string> ImprovementAreas { get; set; }
    public List<string> SuggestedFeedbackPoints { get; set; }
    public List<string> SuggestedRevisions { get; set; }
    public string SuggestedFeedbackText { get; set; }
    public List<string> NextSteps { get; set; }
    public List<string> CriteriaReferenced { get; set; }
    public List<string> CriteriaAlignedObservations { get; set; }
    public List<string> CriteriaBasedSuggestions { get; set; }
    public List<string> TeacherNotes { get; set; }
    public List<string> Warnings { get; set; }
}

public sealed class AiStructuredWorksheetOutput
{
    public string Title { get; set; }
    public string WorksheetType { get; set; }
    public string Instructions { get; set; }
    public string Solution { get; set; }
    public string TeacherNotes { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike Warnings, so sections can be added to a new instance
    /// directly, whereas Warnings must be created before use.
    /// </summary>
    public List<AiStructuredWorksheetSection> Sections { get; set; } = new();
    public List<string> Warnings { get; set; }
}

public sealed class AiStructuredWorksheetSection
{
    public string SectionType { get; set; }
    public string Title { get; set; }
    public string Instructions { get; set; }
    public string Content { get; set; }
    /// <summary>
    /// Nullable, so a missing value stays distinct from 0 points; MaterialItemLimit and
    /// IsGeneratedCustomSection follow the same rule.
    /// </summary>
    public int? Points { get; set; }
    public string Solution { get; set; }
    public string MaterialReference { get; set; }
    public int? MaterialItemLimit { get; set; }
    public string MaterialItemSelection { get; set; }
    public bool? IsGeneratedCustomSection { get; set; }
    public string GeneratedRequestedKind { get; set; }
}

public sealed class AiStructuredLessonPlanOutput
{
    public string Title { get; set; }
    public string LessonGoal { get; set; }
    /// <summary>
    /// Null means no duration was given, which is distinct from 0 minutes.
    /// </summary>
    public int? EstimatedDurationMinutes { get; set; }
    public string Homework { get; set; }
    public string TeacherNotes { get; set; }
    /// <summary>
    /// Starts empty, so phases can be added without creating the list first.
    /// </summary>
    public List<AiStructuredLessonPhase> Phases { get; set; } = new();
    public List<string> Warnings { get; set; }
}

public sealed class AiStructuredLessonPhase
{
    public string PhaseType { get; set; }
    public string Title { get; set; }
    /// <summary>
    /// Per-phase minutes; nothing here checks that phase durations add up to
    /// EstimatedDurationMinutes.
    /// </summary>
    public int? DurationMinutes { get; set; }
    public string TeacherActivity { get; set; }
    public string StudentActivity { get; set; }
    /// <summary>
    /// Stored alongside TeacherActivity and StudentActivity as a separate field, not combined from
    /// them.
    /// </summary>
    public string Activity { get; set; }
    public string Material { get; set; }
    public List<string> MaterialTitles { get; set; }
    public string SocialForm { get; set; }
    public string SoldeRends { get; set; }
    public string Notes { get; set; }
}

/// <summary>
/// Vocabulary and Warnings have no initializer and are null until assigned.
/// </summary>
public sealed class AiStructuredMaterialOutput
{
    public string Title { get; set; }
    public string StudentPage { get; set; }
    public string Solution { get; set; }
    public string DidacticRemarks { get; set; }
    public string TeacherNotes { get; set; }
    public List<string> Vocabulary { get; set; }
    public List<string> Warnings { get; set; }
}
