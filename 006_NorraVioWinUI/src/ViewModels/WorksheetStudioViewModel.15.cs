using System;
using System.Collections.Generic;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Captures the whole working draft, including AI generation options that are not saved. Record
    /// equality compares the two List members by reference, not by content, so two snapshots
    /// holding separate lists with the same items are unequal.
    /// </summary>
    private sealed record WorksheetDraftSnapshot(
        string? SourceWorksheetId,
        string? ClassroomId,
        string? SequenceId,
        string? LessonId,
        string Title,
        string WorksheetType,
        DateTimeOffset? WorksheetDate,
        string? SelectedSchoolYear,
        string? SelectedTerm,
        string LengthMinutes,
        string LearningObjectives,
        string EvaluationObjectives,
        string Notes,
        string GenerationInstructions,
        double? RequestedWorksheetSectionCount,
        int? PointsPerAnswer,
        string WorksheetSectionPlanningNotes,
        bool IncludeSolutions,
        bool IncludeTeacherNotes,
        bool IncludeSources,
        List<WorksheetSourceReference> SourceReferences,
        bool UseAllAvailableMaterials,
        bool SaveGeneratedSectionsAsMaterials,
        WorksheetAiOperationMode SelectedWorksheetAiOperationMode,
        List<WorksheetSection> Sections);

    /// <summary>
    /// Holds only the saved fields, so changing AI options such as GenerationInstructions or
    /// IncludeSolutions does not count as an unsaved change. The List members still compare by
    /// reference under record equality.
    /// </summary>
    private sealed record WorksheetPersistedEditorSnapshot(
        string? ClassroomId,
        string? SequenceId,
        string? LessonId,
        string? Title,
        string? WorksheetType,
        DateTimeOffset? WorksheetDate,
        string? SelectedSchoolYear,
        string? SelectedTerm,
        string? LengthMinutes,
        string? LearningObjectives,
        string? EvaluationObjectives,
        string? Notes,
        int? PointsPerAnswer,
        bool IncludeSources,
        List<WorksheetSourceReferencePersistedSnapshot> SourceReferences,
        List<WorksheetSectionPersistedSnapshot> Sections);
}
