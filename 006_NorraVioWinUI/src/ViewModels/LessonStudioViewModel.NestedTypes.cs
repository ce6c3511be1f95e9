/*
 * Declares two private nested records for the view model: one pairs two exclusion flags, and one
 * captures a lesson draft's fields and plan items.
 */
using System;
using System.Collections.Generic;
using NorraVio.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// As a record, two instances are equal when both flags match.
    /// </summary>
    private sealed record MaterialContextExclusionState(bool Ignored, bool Paused);
    /// <summary>
    /// Record equality compares Items by list reference rather than by content, and the list itself
    /// stays mutable.
    /// </summary>
    private sealed record LessonDraftSnapshot(
        string? SourceLessonId,
        string? Title,
        DateTimeOffset? LessonDate,
        string? SelectedSchoolYear,
        string? SelectedTerm,
        string? LengthMinutes,
        string? LearningObjectives,
        string? SuccessCriteria,
        string? Notes,
        string? LessonAiInstructions,
        List<LessonPlanItem> Items);
}
