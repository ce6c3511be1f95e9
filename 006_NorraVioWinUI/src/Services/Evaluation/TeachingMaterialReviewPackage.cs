/*
 * A plain init-only data holder with no logic. It groups counts and flags for a material's
 * sections, worksheet parts and lesson phases, the scope of a single reviewed lesson and the items
 * rejected from that review, alongside descriptive text, a compact text form and warnings. Every
 * string property and Warnings default to empty values, so an instance built without setting them
 * holds no null in those members.
 */
namespace NorraVio.WinUI.Services.Evaluation;

// Compact summary of one persisted teaching material.
public sealed class TeachingMaterialReviewPackage
{
    public bool MetadataOnly { get; init; }
    public bool Blocked { get; init; }

    public int SectionCount { get; init; }
    public int PhaseCount { get; init; }

    public int WorksheetSectionCount { get; init; }
    public int WorksheetResolvedContentSectionCount { get; init; }
    public int WorksheetMaterialReferenceCount { get; init; }
    public int WorksheetSolutionAvailableCount { get; init; }
    /// <summary>
    /// The HasContent flags are stored as given; nothing here derives them from the counts above.
    /// </summary>
    public bool WorksheetPackageHasContent { get; init; }

    public int LessonPhaseCount { get; init; }
    public int LessonDurationSum { get; init; }
    public int LessonAttachmentCount { get; init; }
    public bool LessonPackageHasContent { get; init; }
    /// <summary>
    /// Nothing in this type checks that the included counts stay within LessonPhaseCount or
    /// LessonAttachmentCount; keeping them consistent rests on whoever builds the package.
    /// </summary>
    public int ReviewLessonIncludedPhaseCount { get; init; }
    public int ReviewLessonIncludedAttachmentCount { get; init; }
    public int ReviewLessonNeighborLessonsExcludedCount { get; init; }
    public int ReviewLessonNeighborMaterialsExcludedCount { get; init; }
    public string ReviewLessonTargetLessonId { get; init; } = string.Empty;
    public string ReviewLessonTargetSequenceId { get; init; } = string.Empty;
    public string ReviewLessonScopeMode { get; init; } = string.Empty;

    public int LessonReviewFinalPhaseDurationSum { get; init; }
    public int LessonReviewRejectedWorksheetSectionCount { get; init; }
    public int LessonReviewRejectedSequencePlanRowCount { get; init; }
    public bool LessonReviewPackageContainsWorksheetSections { get; init; }
    public bool LessonReviewPackageContainsPlanningWarnings { get; init; }
    /// <summary>
    /// These ids are held as single strings rather than collections, and this type imposes no
    /// format on them.
    /// </summary>
    public string LessonReviewFinalPhaseIds { get; init; } = string.Empty;
    public string LessonReviewFinalMaterialIds { get; init; } = string.Empty;
    public string LessonReviewRejectedForeignLessonIds { get; init; } = string.Empty;
    public string LessonReviewDurationSource { get; init; } = string.Empty;

    public bool HasReviewableContent { get; init; }
    public int TokenEstimate { get; init; }

    public string TargetType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string TargetGroup { get; init; } = string.Empty;
    public string LearningObjective { get; init; } = string.Empty;
    public string SourceKind { get; init; } = string.Empty;
    public string CompactText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the shared empty array from Array.Empty.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
