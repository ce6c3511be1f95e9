/*
 * Supports the worksheet studio view model with shared helpers. It defines immutable snapshot
 * records for draft and persisted editor state, and a static draft cache. It also has string
 * normalizers used when building prompts and reading AI request parameters, and copy helpers for
 * sections and source references. Section moves rewrite every SortOrder from list position, and
 * the draft-option helpers add placeholder picker entries for unsaved sequence or lesson ids.
 */
using System.Linq;
using System.Text;
using System;
using System.Collections.Generic;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Captures the full editable draft, including AI generation settings and the live section and
    /// source-reference lists. Text fields are non-nullable here, unlike the persisted snapshot
    /// below.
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
    /// Holds the subset of editor state that is persisted. Every text field is nullable, and
    /// sections and sources use their persisted-snapshot types rather than the live models.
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

    /// <summary>
    /// Static, so every instance of this view model shares one cache. Keys compare ordinally, so
    /// ids that differ only in case are separate entries, unlike the case-insensitive option
    /// lookups below.
    /// </summary>
    private static readonly Dictionary<string, WorksheetDraftSnapshot> DraftSnapshots = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the first argument with visible content, trimmed. For example, (null, "  ", " Unit 3
    /// ") gives "Unit 3". When every value is null or blank, the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only input into null. For example, " x "
    /// becomes "x" and "   " becomes null.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Trims like EmptyToNull but returns an empty string instead of null, so callers always get a
    /// non-null id to test.
    /// </summary>
    private static string NormalizeDraftContextId(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }

    /// <summary>
    /// Writes a "label: value" line only when the value has content, so blank fields leave no empty
    /// labels in the output.
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Keeps the result within maxLength including the ellipsis, as LessonStudioViewModel does.
    /// </summary>
    private static string TruncateForPrompt(string? value, int maxLength)
    {
        var text = (value ?? "").Trim();
        // With maxLength 10 and a 15-character text, the first 7 characters plus "..." give
        // exactly 10. When maxLength is below 3, Math.Max keeps the slice at zero length, so the
        // result is just "...".
        return text.Length <= maxLength
            ? text
            : text[..Math.Max(0, maxLength - 3)] + "...";
    }

    /// <summary>
    /// Missing, empty or whitespace-only parameters all yield null; otherwise the value is returned
    /// trimmed.
    /// </summary>
    private static string? GetRequestParameter(AiTaskRequest request, string name) =>
        request.Parameters.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Null when the parameter is absent or not a valid integer. For example, "12" gives 12 and
    /// "twelve" gives null.
    /// </summary>
    private static int? GetRequestIntParameter(AiTaskRequest request, string name) =>
        int.TryParse(GetRequestParameter(request, name), out var value) ? value : null;

    /// <summary>
    /// Only a parameter that parses as true returns true. Absent, blank, unparseable or "false"
    /// values all give false.
    /// </summary>
    private static bool GetRequestBooleanParameter(AiTaskRequest request, string name) =>
        bool.TryParse(GetRequestParameter(request, name), out var value) && value;

    /// <summary>
    /// Asks the school-year service for the year that contains today's local date.
    /// </summary>
    private string ResolveDefaultSchoolYear() => _schoolYearService.GetCurrentSchoolYear(DateTime.Today);

    /// <summary>
    /// Builds a new section instance with each listed property copied, so later assignments to the
    /// copy's properties leave the source section unchanged.
    /// </summary>
    private static WorksheetSection CloneSection(WorksheetSection section) => new()
    {
        Id = section.Id,
        CreatedAt = section.CreatedAt,
        UpdatedAt = section.UpdatedAt,
        WorksheetId = section.WorksheetId,
        SortOrder = section.SortOrder,
        SectionType = section.SectionType,
        Title = section.Title,
        Instructions = section.Instructions,
        Content = section.Content,
        MaterialId = section.MaterialId,
        Points = section.Points,
        ItemLimit = section.ItemLimit,
        ItemSelection = section.ItemSelection,
        SolutionReferenceId = section.SolutionReferenceId,
        SolutionReference = section.SolutionReference,
        IsGeneratedCustomSection = section.IsGeneratedCustomSection,
        CanSaveAsMaterial = section.CanSaveAsMaterial,
        MaterialDisplayTitle = section.MaterialDisplayTitle,
        MaterialContentDisplay = section.MaterialContentDisplay,
        ItemsDisplay = section.ItemsDisplay,
        PointsDisplay = section.PointsDisplay,
        SolutionStatusDisplay = section.SolutionStatusDisplay,
        AiIndicatorText = section.AiIndicatorText,
        AiIndicatorToolTip = section.AiIndicatorToolTip,
        SolutionIndicatorText = section.SolutionIndicatorText,
        SolutionIndicatorToolTip = section.SolutionIndicatorToolTip,
        GeneratedRequestedKind = section.GeneratedRequestedKind
    };

    /// <summary>
    /// SelectedSegmentIds is spread into a new collection, so adding or removing segment ids on the
    /// copy does not alter the original's list.
    /// </summary>
    private static WorksheetSourceReference CloneSourceReference(WorksheetSourceReference reference) => new()
    {
        Id = reference.Id,
        WorksheetId = reference.WorksheetId,
        SourceId = reference.SourceId,
        SourceTitle = reference.SourceTitle,
        SelectedSegmentIds = [.. reference.SelectedSegmentIds],
        IsIncluded = reference.IsIncluded,
        ContentSelectionMode = reference.ContentSelectionMode,
        SelectedTextRange = reference.SelectedTextRange,
        RenderRepresentation = reference.RenderRepresentation,
        DisplayOrder = reference.DisplayOrder,
        TeacherEditedHeading = reference.TeacherEditedHeading,
        AttributionOverride = reference.AttributionOverride,
        Availability = reference.Availability
    };

    /// <summary>
    /// Sets each SortOrder to the section's zero-based position. It must run after any move so the
    /// stored order matches the list shown.
    /// </summary>
    private void ReorderSections()
    {
        for (var index = 0; index < WorksheetSections.Count; index++)
        {
            WorksheetSections[index].SortOrder = index;
        }
    }

    /// <summary>
    /// A delta of -1 moves the selected section up and +1 moves it down.
    /// </summary>
    private void MoveSelectedSection(int delta)
    {
        var currentIndex = SelectedWorksheetSection is null ? -1 : WorksheetSections.IndexOf(SelectedWorksheetSection);
        if (currentIndex < 0)
        {
            StatusText = "Select a worksheet section first.";
            return;
        }

        var nextIndex = currentIndex + delta;
        // For example, with three sections, a selection at index 2 and a delta of +1, nextIndex is
        // 3, which fails this check and reports "already last" without moving anything.
        if (nextIndex < 0 || nextIndex >= WorksheetSections.Count)
        {
            StatusText = delta < 0 ? "Selected section is already first." : "Selected section is already last.";
            return;
        }

        // After Move, the section that was at currentIndex sits at nextIndex. That is why the
        // reselection below reads WorksheetSections[nextIndex].
        WorksheetSections.Move(currentIndex, nextIndex);
        ReorderSections();
        SelectedWorksheetSection = WorksheetSections[nextIndex];
        StatusText = "Worksheet section moved.";
        _appStatusMessageService.ShowInfo("Worksheet section moved.", sourceArea: "Worksheets");
    }

    /// <summary>
    /// Keeps an unsaved (draft) sequence id selectable. Empty ids and ids already present,
    /// compared ignoring case, add nothing.
    /// </summary>
    private void EnsureDraftSequenceOption(string? sequenceId)
    {
        var normalizedId = NormalizeDraftContextId(sequenceId);
        if (string.IsNullOrWhiteSpace(normalizedId) ||
            SequenceOptions.Any(option => string.Equals(option.Id, normalizedId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        SequenceOptions.Add(new SequenceSelectionItem
        {
            Id = normalizedId,
            DisplayName = "Draft sequence (unsaved)",
            IsNoSequence = false
        });
    }

    /// <summary>
    /// Mirrors EnsureDraftSequenceOption for lessons, using the same normalization and the same
    /// case-insensitive duplicate check.
    /// </summary>
    private void EnsureDraftLessonOption(string? lessonId)
    {
        var normalizedId = NormalizeDraftContextId(lessonId);
        if (string.IsNullOrWhiteSpace(normalizedId) ||
            LessonOptions.Any(option => string.Equals(option.Id, normalizedId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The placeholder lesson takes whatever SequenceId is current at call time, so it is tied
        // to the sequence selected when it is added.
        LessonOptions.Add(new LessonSelectionItem
        {
            Id = normalizedId,
            DisplayName = "Draft lesson (unsaved)",
            SequenceId = SequenceId,
            IsNoLesson = false
        });
    }
}
