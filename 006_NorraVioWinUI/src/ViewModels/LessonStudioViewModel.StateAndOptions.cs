/*
 * Holds the lesson editor's state handling: resetting fields, choosing the starting classroom and
 * sequence, building the sequence and detail-level option lists, and small text helpers used when
 * building AI prompts. Loading runs in a chain. The classroom is resolved and loaded first.
 * LoadSequenceOptions then filters sequences by HasClassroom and ClassroomId. A sequence id is
 * resolved against the resulting SequenceOptions, selected, and applied, which may prefill empty
 * objective fields. Several methods write the same bound properties (StatusText, SequenceId,
 * ClassroomId), and status messages are held back while _isInitializing is set. Snapshot helpers
 * record a saved baseline of the editor fields, and the active-context helpers copy the chosen
 * classroom, sequence and lesson to the teaching context service and user profile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LocalInference.RuntimeSelection.Windows;
using Microsoft.Win32.SafeHandles;
using SoldeRen.Repository.Contracts;
using NorraVio.Domain;
using NorraVio.Infrastructure;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.Models;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using UglyToad.PdfPig;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Fills the three detail-level options only on the first call, then on every call re-selects
    /// the stored preference. It falls back to the Short option when the preference doesn't match
    /// any option.
    /// </summary>
    private void LoadLessonPlanDetailLevelOptions()
    {
        if (LessonPlanDetailLevelOptions.Count == 0)
        {
            LessonPlanDetailLevelOptions.Add(new LessonPlanDetailLevelOption
            {
                Value = LessonPlanDetailLevel.StructureOnly,
                Label = "Structure only"
            });
            LessonPlanDetailLevelOptions.Add(new LessonPlanDetailLevelOption
            {
                Value = LessonPlanDetailLevel.Short,
                Label = "Short"
            });
            LessonPlanDetailLevelOptions.Add(new LessonPlanDetailLevelOption
            {
                Value = LessonPlanDetailLevel.Detailed,
                Label = "Detailed Lesson Plan"
            });
        }

        // Normalizing maps null, unknown or legacy labels to an enum value. For example, "Standard
        // lesson plan" becomes Short and a missing preference also becomes Short.
        var preferred = NormalizeLessonPlanDetailLevel(_preferencesRepository.Get().PreferredLessonPlanDetailLevel);
        // Writes the backing field directly rather than the property, so both change notifications
        // below are raised by hand.
        _selectedLessonPlanDetailLevelOption =
            LessonPlanDetailLevelOptions.FirstOrDefault(option => option.Value == preferred) ??
            LessonPlanDetailLevelOptions.FirstOrDefault(option => option.Value == LessonPlanDetailLevel.Short);
        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevelOption));
        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevel));
    }

    /// <summary>
    /// Saves the current detail level as its enum name, for example "Detailed", which
    /// NormalizeLessonPlanDetailLevel reads back on the next load.
    /// </summary>
    private void PersistPreferredLessonPlanDetailLevel()
    {
        if (_selectedLessonPlanDetailLevelOption is null)
        {
            return;
        }

        // Any exception from reading or saving preferences is swallowed. The stored preference
        // then stays as it was, and the notification below still fires.
        try
        {
            var preferences = _preferencesRepository.Get();
            preferences.PreferredLessonPlanDetailLevel = SelectedLessonPlanDetailLevel.ToString();
            _preferencesRepository.Save(preferences);
        }
        catch
        {
        }

        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevel));
    }

    /// <summary>
    /// Clears every lesson, classroom and sequence field back to the empty standalone state, and
    /// empties the plan item and material collections. School year and term are not touched here;
    /// ApplyNewDefaults sets them.
    /// </summary>
    private void ResetState()
    {
        _loadedLesson = null;
        _loadedClassroom = null;
        _loadedSequence = null;
        _wasLessonMissing = false;

        Title = "";
        LessonDate = DateTimeOffset.Now;
        LengthMinutes = "45";
        LearningObjectives = "";
        SuccessCriteria = "";
        Notes = "";
        LessonAiInstructions = "";
        AiGenerationStatusText = "";
        LastAiDebugSnapshot = null;
        AiPromptPreviewText = "";
        LastStructuredParseStatus = "";

        HasClassroom = false;
        ClassroomName = "No classroom selected";
        ClassroomContextText = "No classroom selected. This lesson will be standalone.";
        Subject = "";
        GradeLevel = "";
        InstitutionType = "";
        PerformanceLevel = "";

        SequenceName = "This lesson is not assigned to a sequence.";
        SequenceContextText = "Assign this lesson to a sequence, or leave it as a standalone lesson.";
        UseSequenceObjectivesStatusText = "";
        HasSelectedSequence = false;
        SequenceId = "";
        SelectedSequenceOption = null;
        SelectedLessonPlanItem = null;
        SelectedLessonMaterial = null;
        HasLessonMaterials = false;
        LessonMaterialsStatusText = "Save the lesson before linking materials.";
        LessonPlanItems.Clear();
        LessonMaterials.Clear();
    }

    /// <summary>
    /// Reads _loadedClassroom, so it must run after LoadClassroomContext. The classroom's school
    /// year and term win over the service defaults when they are not blank.
    /// </summary>
    private void ApplyNewDefaults(LessonStudioNavigationParameter parameter)
    {
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_loadedClassroom?.SchoolYear)
            ? _loadedClassroom!.SchoolYear!
            : ResolveDefaultSchoolYear();
        SelectedTerm = !string.IsNullOrWhiteSpace(_loadedClassroom?.Term)
            ? _loadedClassroom!.Term!
            : _termSuggestionService.GetDefaultTerm();

        // Uses the caller's initial date when one was given, otherwise the current moment.
        LessonDate = parameter.InitialDate.HasValue
            ? new DateTimeOffset(parameter.InitialDate.Value)
            : DateTimeOffset.Now;
        LengthMinutes = "45";
        LearningObjectives = "";
    }

    /// <summary>
    /// Priority order is the requested id (trimmed), then the active classroom, then the profile's
    /// last classroom. It returns "" when none is set. Unlike the sequence resolver, it does not
    /// check that the id exists; LoadClassroomContext handles unknown or archived ids.
    /// </summary>
    private string ResolveInitialClassroomId(string requestedClassroomId)
    {
        if (!string.IsNullOrWhiteSpace(requestedClassroomId))
        {
            return requestedClassroomId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId))
        {
            return _activeTeachingContextService.ActiveClassroomId!;
        }

        return _userProfileRepository.GetFirst()?.LastClassroomId ?? "";
    }

    /// <summary>
    /// An explicitly requested id is always returned, even when it isn't among the loaded options.
    /// In that case a draft option is added so it can still be selected. Active and last-used ids
    /// are returned only when they match a loaded option; otherwise the result is "" (no sequence).
    /// </summary>
    private string ResolveInitialSequenceId(string requestedSequenceId)
    {
        if (!string.IsNullOrWhiteSpace(requestedSequenceId) &&
            SequenceOptions.Any(option => option.Id == requestedSequenceId))
        {
            return requestedSequenceId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(requestedSequenceId))
        {
            EnsureDraftSequenceOption(requestedSequenceId);
            return requestedSequenceId.Trim();
        }

        var activeSequenceId = _activeTeachingContextService.ActiveSequenceId;
        if (!string.IsNullOrWhiteSpace(activeSequenceId) &&
            SequenceOptions.Any(option => option.Id == activeSequenceId))
        {
            return activeSequenceId!;
        }

        var lastSequenceId = _userProfileRepository.GetFirst()?.LastSequenceId;
        if (!string.IsNullOrWhiteSpace(lastSequenceId) &&
            SequenceOptions.Any(option => option.Id == lastSequenceId))
        {
            return lastSequenceId!;
        }

        return "";
    }

    /// <summary>
    /// Resolves the classroom and fills the classroom-related display fields. A missing or archived
    /// classroom leaves the lesson standalone, with ClassroomId cleared.
    /// </summary>
    private void LoadClassroomContext(string classroomId)
    {
        _loadedClassroom = null;
        if (!string.IsNullOrWhiteSpace(classroomId))
        {
            var classroom = _classroomRepository.GetById(classroomId);
            if (classroom?.IsArchived == false)
            {
                _loadedClassroom = classroom;
            }
        }

        HasClassroom = _loadedClassroom is not null;

        if (_loadedClassroom is null)
        {
            ClassroomId = "";
            ClassroomName = "No classroom selected";
            ClassroomContextText = "No classroom selected. This lesson will be standalone.";
            Subject = "";
            GradeLevel = "";
            InstitutionType = "";
            PerformanceLevel = "";
            return;
        }

        ClassroomId = _loadedClassroom.Id;
        ClassroomName = _loadedClassroom.Name;
        // Subject must be set before BuildClassroomContextText runs, because that method reads the
        // Subject property rather than the classroom's raw subject id.
        Subject = ResolveSubjectDisplayName(_loadedClassroom.SubjectId);
        GradeLevel = _loadedClassroom.GradeLevel ?? "";
        InstitutionType = _loadedClassroom.InstitutionType ?? "";
        PerformanceLevel = _loadedClassroom.PerformanceLevel ?? "";
        ClassroomContextText = BuildClassroomContextText(_loadedClassroom);
    }

    /// <summary>
    /// Rebuilds the sequence list. The first entry is always the "no sequence" option with an empty
    /// Id, which the selection code falls back to. This depends on HasClassroom and ClassroomId, so
    /// it must run after LoadClassroomContext.
    /// </summary>
    private void LoadSequenceOptions()
    {
        SequenceOptions.Clear();
        SequenceOptions.Add(new SequenceSelectionItem
        {
            Id = "",
            DisplayName = "No sequence / standalone lesson",
            IsNoSequence = true
        });

        // With a classroom, only that classroom's sequences are listed. Without one, only
        // sequences whose ClassroomId is blank are listed, so classroom-bound sequences never
        // appear for a standalone lesson.
        var sequences = HasClassroom
            ? _sequenceRepository.GetByClassroomId(ClassroomId)
            : _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId));

        foreach (var sequence in sequences)
        {
            SequenceOptions.Add(new SequenceSelectionItem
            {
                Id = sequence.Id,
                DisplayName = string.IsNullOrWhiteSpace(sequence.Title) ? "Untitled sequence" : sequence.Title,
                LearningObjectives = sequence.GoalText,
                SuccessCriteria = sequence.SuccessCriteria
            });
        }

        // Keeps the active sequence selectable even when it is not among the sequences just
        // loaded.
        EnsureDraftSequenceOption(_activeTeachingContextService.ActiveSequenceId);
    }

    /// <summary>
    /// Adds a placeholder entry for a sequence id that isn't in the list yet. Blank ids are
    /// ignored, and the duplicate check ignores case, so an id differing only in case adds nothing.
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
    /// A blank id selects the "no sequence" entry. An id with no exact matching option falls back
    /// to that entry as well.
    /// </summary>
    private void SelectSequenceOption(string sequenceId, bool prefillObjectives)
    {
        SelectedSequenceOption =
            string.IsNullOrWhiteSpace(sequenceId)
                ? SequenceOptions.FirstOrDefault(existing => existing.IsNoSequence)
                : SequenceOptions.FirstOrDefault(existing => existing.Id == sequenceId)
                    ?? SequenceOptions.FirstOrDefault(existing => existing.IsNoSequence);

        if (prefillObjectives)
        {
            TryPrefillObjectivesFromSelectedSequence();
        }
    }

    /// <summary>
    /// Pushes the selected option into the sequence fields. The "no sequence" entry and a null
    /// selection both clear the assignment. During initialization, status messages are suppressed
    /// so loading a lesson doesn't report a change.
    /// </summary>
    private void ApplySelectedSequenceOption()
    {
        var selectedSequence = SelectedSequenceOption;
        if (selectedSequence is null || selectedSequence.IsNoSequence)
        {
            _loadedSequence = null;
            SequenceId = "";
            SequenceName = "This lesson is not assigned to a sequence.";
            SequenceContextText = "Assign this lesson to a sequence, or leave it as a standalone lesson.";
            HasSelectedSequence = false;
            UseSequenceObjectivesStatusText = "";
            if (!_isInitializing)
            {
                StatusText = "Lesson is now standalone. Save to persist this change.";
            }

            return;
        }

        SequenceId = selectedSequence.Id;
        // Loads the full sequence record by id. The display name and objectives shown come from
        // the option item, not from this record.
        _loadedSequence = _sequenceRepository.GetById(selectedSequence.Id);
        SequenceName = selectedSequence.DisplayName;
        SequenceContextText = $"Assigned sequence: {selectedSequence.DisplayName}";
        HasSelectedSequence = true;
        UseSequenceObjectivesStatusText =
            string.IsNullOrWhiteSpace(selectedSequence.LearningObjectives) && string.IsNullOrWhiteSpace(selectedSequence.SuccessCriteria)
                ? "Selected sequence has no objectives recorded yet."
                : "Selected sequence has objectives available.";
        // When prefilling changed a field, it has already set its own status message, so the
        // messages below are skipped.
        if (TryPrefillObjectivesFromSelectedSequence())
        {
            return;
        }
        if (!_isInitializing)
        {
            StatusText =
                string.IsNullOrWhiteSpace(selectedSequence.LearningObjectives) && string.IsNullOrWhiteSpace(selectedSequence.SuccessCriteria)
                    ? "Sequence assignment changed. Save to persist this change."
                    : "Selected sequence has objectives available.";
        }
    }

    /// <summary>
    /// Copies sequence objectives and success criteria only into fields that are currently blank,
    /// so text the teacher typed is never overwritten. It returns true only when at least one field
    /// was filled; for example, with objectives typed and criteria blank, only criteria are copied
    /// and the result is true.
    /// </summary>
    private bool TryPrefillObjectivesFromSelectedSequence()
    {
        if (SelectedSequenceOption is null || SelectedSequenceOption.IsNoSequence)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedSequenceOption.LearningObjectives) &&
            string.IsNullOrWhiteSpace(SelectedSequenceOption.SuccessCriteria))
        {
            return false;
        }

        var changed = false;
        if (string.IsNullOrWhiteSpace(LearningObjectives) &&
            !string.IsNullOrWhiteSpace(SelectedSequenceOption.LearningObjectives))
        {
            LearningObjectives = SelectedSequenceOption.LearningObjectives;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(SuccessCriteria) &&
            !string.IsNullOrWhiteSpace(SelectedSequenceOption.SuccessCriteria))
        {
            SuccessCriteria = SelectedSequenceOption.SuccessCriteria;
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        UseSequenceObjectivesStatusText = "Objectives inherited from selected sequence.";
        if (!_isInitializing)
        {
            StatusText = UseSequenceObjectivesStatusText;
        }

        return true;
    }

    /// <summary>
    /// Rewrites SortOrder to match list position, so after any move the orders are 0, 1, 2 and so
    /// on with no gaps.
    /// </summary>
    private void ReorderPlanItems()
    {
        for (var index = 0; index < LessonPlanItems.Count; index++)
        {
            LessonPlanItems[index].SortOrder = index;
        }
    }

    /// <summary>
    /// Delta is the step to move by, for example -1 for up and +1 for down. With three items and
    /// the last one selected (index 2), delta +1 gives index 3, which is out of range and reports
    /// "already last".
    /// </summary>
    private void MoveSelectedPlanItem(int delta)
    {
        if (SelectedLessonPlanItem is null)
        {
            StatusText = "Select a lesson plan phase first.";
            return;
        }

        // The selection may refer to an item no longer in the list, which gives index -1 and is
        // treated as no selection.
        var currentIndex = LessonPlanItems.IndexOf(SelectedLessonPlanItem);
        if (currentIndex < 0)
        {
            StatusText = "Select a lesson plan phase first.";
            return;
        }

        var nextIndex = currentIndex + delta;
        if (nextIndex < 0 || nextIndex >= LessonPlanItems.Count)
        {
            StatusText = delta < 0 ? "Selected phase is already first." : "Selected phase is already last.";
            return;
        }

        LessonPlanItems.Move(currentIndex, nextIndex);
        ReorderPlanItems();
        // Selects the moved item at its new index so the selection follows the move.
        SelectedLessonPlanItem = LessonPlanItems[nextIndex];
        StatusText = "Lesson phase moved.";
        _appStatusMessageService.ShowInfo("Lesson phase moved.", sourceArea: "Lessons");
    }

    /// <summary>
    /// Joins the non-blank parts with " | ". For example, Subject "Math", grade "7" and term "Term
    /// 1", with the other parts blank, give "Math | 7 | Term 1".
    /// </summary>
    private string BuildClassroomContextText(Classroom classroom)
    {
        var parts = new[] { Subject, classroom.GradeLevel, classroom.SchoolYear, classroom.Term, classroom.InstitutionType, classroom.PerformanceLevel };
        return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string ResolveSubjectDisplayName(string subjectId)
    {
        // Falls back to the raw subject id when no subject record is found.
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    private string ResolveDefaultSchoolYear() => _schoolYearService.GetCurrentSchoolYear(DateTime.Today);

    private static LessonMaterialSummary MapLessonMaterialSummary(Material material)
    {
        // A never-set UpdatedAt (the default value) falls back to CreatedAt, so the subtitle date
        // always reflects some timestamp.
        var updatedAt = material.UpdatedAt == default ? material.CreatedAt : material.UpdatedAt;
        // Each field takes the first non-blank candidate, trimmed, and the last argument acts as
        // the fallback label.
        var materialType = FirstNonEmpty(
            material.StudioMaterialType,
            material.MaterialType.ToString(),
            "Material");
        var subject = FirstNonEmpty(material.SubjectText, material.SubjectId, "General");
        var targetGroup = FirstNonEmpty(material.TargetGroup, "General learners");
        return new LessonMaterialSummary
        {
            Id = material.Id,
            Title = FirstNonEmpty(material.Title, "Untitled material"),
            MaterialType = materialType,
            SubjectText = subject,
            TargetGroup = targetGroup,
            UpdatedAt = updatedAt,
            DisplaySubtitle = $"{materialType} | {subject} | {targetGroup} | Updated {updatedAt:yyyy-MM-dd}"
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when all are blank or
    /// none are given.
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
    /// Trims the id and turns null or whitespace into "", so callers only need a blank check.
    /// </summary>
    private static string NormalizeDraftContextId(string? value)
    {
        var trimmed = value?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        return "";
    }

    /// <summary>
    /// Trims the value, returning the fallback when nothing remains. The value must not be null,
    /// since Trim is called on it.
    /// </summary>
    private static string EmptyToDefault(string value, string fallback)
    {
        var trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// Parses with the invariant culture and returns 0 for anything unparsable, zero or negative.
    /// For example, "45" gives 45, while "-5", "abc" and "0" all give 0. NumberStyles.Integer
    /// allows surrounding whitespace and a leading sign.
    /// </summary>
    private static int TryParsePositiveInt(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result > 0
            ? result
            : 0;
    }

    /// <summary>
    /// Accepts enum names and display labels in any case, including older "Standard" labels for
    /// Short. Null and unrecognized values default to Short.
    /// </summary>
    private static LessonPlanDetailLevel NormalizeLessonPlanDetailLevel(string? value)
    {
        if (string.Equals(value, "StructureOnly", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Structure only", StringComparison.OrdinalIgnoreCase))
        {
            return LessonPlanDetailLevel.StructureOnly;
        }

        if (string.Equals(value, "Short", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Short Lesson Plan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Standard lesson plan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Standard", StringComparison.OrdinalIgnoreCase))
        {
            return LessonPlanDetailLevel.Short;
        }

        return string.Equals(value, "Detailed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Detailed Lesson Plan", StringComparison.OrdinalIgnoreCase)
            ? LessonPlanDetailLevel.Detailed
            : LessonPlanDetailLevel.Short;
    }

    /// <summary>
    /// Describes the expected output length for the prompt. Short is the default arm, so any value
    /// other than StructureOnly or Detailed gets the concise description.
    /// </summary>
    private static string ResolveExpectedLessonPlanVerbosity(LessonPlanDetailLevel level)
    {
        return level switch
        {
            LessonPlanDetailLevel.StructureOnly =>
                "Keyword-style outline, 4-7 complete phases, full schema preserved, target around 400-700 output tokens for 45 minutes.",
            LessonPlanDetailLevel.Detailed =>
                "Rich classroom-ready planning, current detailed behavior preserved, full schema preserved.",
            _ =>
                "Concise table-like planning, one short sentence or phrase per field, full schema preserved, target around 800-1100 output tokens for 45 minutes."
        };
    }

    /// <summary>
    /// Style hint for the prompt, with the same three-way split and Short as the default arm.
    /// </summary>
    private static string ResolveLessonPlanExpectedStyle(LessonPlanDetailLevel level)
    {
        return level switch
        {
            LessonPlanDetailLevel.StructureOnly => "Keywords or very short phrases; no extended didactic explanation.",
            LessonPlanDetailLevel.Detailed => "Detailed teacher/student actions and useful didactic notes allowed.",
            _ => "Table-like, concise, one short sentence or phrase per field."
        };
    }

    /// <summary>
    /// Token-range text for the prompt. The ranges are stated for a 45-minute lesson.
    /// </summary>
    private static string ResolveLessonPlanTargetOutputTokensRange(LessonPlanDetailLevel level)
    {
        return level switch
        {
            LessonPlanDetailLevel.StructureOnly => "400-700 output tokens for a 45-minute lesson",
            LessonPlanDetailLevel.Detailed => "No compression target; preserve rich behavior",
            _ => "800-1100 output tokens for a 45-minute lesson"
        };
    }

    private static void ApplyLessonPlanDetailTokenBudget(AiProviderOptions options, LessonPlanDetailLevel level)
    {
    }

    /// <summary>
    /// Writes "label: value" with the value trimmed, and writes nothing for a blank value, so
    /// optional fields leave no empty lines in the prompt.
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Trims, then cuts to fit maxLength including the "..." suffix. For example, maxLength 10 and
    /// a 15-character text keep 7 characters plus "...". When maxLength is below 3, Math.Max keeps
    /// the slice at zero length, so the result is just "...".
    /// </summary>
    private static string TruncateForPrompt(string value, int maxLength)
    {
        var text = value.Trim();
        return text.Length <= maxLength
            ? text
            : text[..Math.Max(0, maxLength - 3)] + "...";
    }

    /// <summary>
    /// Derives a rough age span by adding 5 and 6 to the grade number, so "Grade 7" gives "12-13".
    /// A grade text with no digits gives null.
    /// </summary>
    private static string? CreateApproximateAgeRange(string? gradeLevel)
    {
        var grade = ParseGradeNumber(gradeLevel);
        return grade is null ? null : $"{grade + 5}-{grade + 6}";
    }

    private static int? ParseGradeNumber(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return null;
        }

        // Keeps only the digit characters and concatenates them. Digits too many for int make
        // TryParse fail, which returns null.
        var digits = new string(gradeLevel.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var grade) ? grade : null;
    }

    /// <summary>
    /// Records the lesson as the user's last-used context. Does nothing when no profile exists.
    /// </summary>
    private void PersistActiveContext(TeachingLesson lesson)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            return;
        }

        // A blank classroom id leaves the previous last classroom in place, whereas a blank
        // sequence id below clears the last sequence.
        if (!string.IsNullOrWhiteSpace(lesson.ClassroomId))
        {
            profile.LastClassroomId = lesson.ClassroomId;
        }

        if (!string.IsNullOrWhiteSpace(lesson.SequenceId))
        {
            profile.LastSequenceId = lesson.SequenceId;
        }
        else
        {
            profile.LastSequenceId = null;
        }

        profile.LastLessonId = lesson.Id;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    /// <summary>
    /// Sets the active classroom and sequence only when the lesson has them, leaving earlier values
    /// in place otherwise. The active lesson is always set.
    /// </summary>
    private void ApplyActiveContext(TeachingLesson lesson)
    {
        if (!string.IsNullOrWhiteSpace(lesson.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(lesson.ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(lesson.SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(lesson.SequenceId);
        }

        _activeTeachingContextService.SetActiveLesson(lesson.Id);
    }

    /// <summary>
    /// Same as ApplyActiveContext but reads the current editor selection, and does not touch the
    /// active lesson.
    /// </summary>
    private void ApplyActiveSelectionContext()
    {
        if (!string.IsNullOrWhiteSpace(ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(ClassroomId);
        }

        if (!string.IsNullOrWhiteSpace(SequenceId))
        {
            _activeTeachingContextService.SetActiveSequence(SequenceId);
        }
    }

    /// <summary>
    /// Trims the value and turns blank into null. The value must not be null, since Trim is called
    /// on it.
    /// </summary>
    private static string? EmptyToNull(string value)
    {
        var trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Builds the draft key from the lesson id, for example LessonId "abc" gives "lesson:abc".
    /// </summary>
    private string BuildSessionDraftId() => $"lesson:{LessonId}";

    /// <summary>
    /// Stores the current editor fields as the saved baseline, then raises IsDirty so views re-read
    /// it against the new baseline.
    /// </summary>
    private void CapturePersistedEditorSnapshot()
    {
        _persistedEditorSnapshot = CreatePersistedEditorSnapshot();
        RaisePropertyChanged(nameof(IsDirty));
    }

    private string CreatePersistedEditorSnapshot()
    {
        // Only the fields passed here make up the baseline. Others, such as LessonAiInstructions,
        // are not part of it.
        return LessonPersistedSnapshotService.Create(
            ClassroomId,
            SequenceId,
            Title,
            LessonDate,
            SelectedSchoolYear,
            SelectedTerm,
            LengthMinutes,
            LearningObjectives,
            SuccessCriteria,
            Notes,
            LessonPlanItems);
    }

    /// <summary>
    /// Copies every field of the plan item and builds new attachment objects field by field, rather
    /// than adding the original attachment instances to the clone.
    /// </summary>
    private static LessonPlanItem CloneLessonPlanItem(LessonPlanItem item)
    {
        var clone = new LessonPlanItem
        {
            Id = item.Id,
            LessonId = item.LessonId,
            SortOrder = item.SortOrder,
            TimeMark = item.TimeMark,
            Stage = item.Stage,
            Activity = item.Activity,
            Material = item.Material,
            MaterialId = item.MaterialId,
            SocialForm = item.SocialForm,
            SoldeRends = item.SoldeRends,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt
        };

        foreach (var attachment in item.AttachedMaterials)
        {
            clone.AttachedMaterials.Add(new LessonPlanItemMaterialAttachment
            {
                Id = attachment.Id,
                LessonPlanItemId = attachment.LessonPlanItemId,
                MaterialId = attachment.MaterialId,
                SortOrder = attachment.SortOrder,
                Role = attachment.Role,
                Note = attachment.Note,
                CreatedAt = attachment.CreatedAt,
                UpdatedAt = attachment.UpdatedAt,
                MaterialTitle = attachment.MaterialTitle,
                MaterialKind = attachment.MaterialKind,
                IsMissing = attachment.IsMissing
            });
        }

        return clone;
    }

    /// <summary>
    /// Raises the properties that depend on whether the lesson is new, to be called when the
    /// lesson's identity changes, for example after a first save.
    /// </summary>
    private void RaiseLessonIdentityPropertiesChanged()
    {
        RaisePropertyChanged(nameof(IsNew));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(DeleteButtonVisibility));
    }

    /// <summary>
    /// Static, so it lives for the process and is shared by every instance of this view model. Keys
    /// are compared ordinally, which is case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, LessonDraftSnapshot> DraftSnapshots = new(StringComparer.Ordinal);

    /// <summary>
    /// Pairs a yes/no choice with the reason text behind it.
    /// </summary>
    private sealed record WorksheetInclusionDecision(bool Include, string Reason);
}
