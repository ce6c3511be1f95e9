/*
 * Loads a material into bindable properties, works out the subject and target group from the
 * active classroom, from overrides or from manual entry, and keeps the AI debug display state.
 * LoadAsync reads the material through _materialFacade and copies its fields and lists into the
 * view model. Classroom context is either applied from a classroom or cleared, and the
 * ResolveEffective methods use that state to pick the override, inherited or manual value, falling
 * back to "General" or "General learners". Draft option lists are appended once at setup. Wizard
 * counts are clamped to 1..MaximumWizardCount, with the reasons collected in
 * _countInputClampReason.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NorraVio.WinUI;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Skips null, empty and whitespace-only values and trims the rest, so the list never gets
    /// blank titles.
    /// </summary>
    private static void AddMetadataOnlySource(List<string> metadataTitles, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            metadataTitles.Add(value.Trim());
        }
    }

    /// <summary>
    /// Returns the value unchanged when it is blank or within maxLength. Otherwise it cuts to
    /// maxLength characters, trims trailing whitespace and appends a newline and a "[Truncated]"
    /// marker, so the result can be longer than maxLength. Example: "abc def" with maxLength 4
    /// becomes "abc " then "abc", followed by the marker.
    /// </summary>
    private static string TruncateForPrompt(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..maxLength].TrimEnd() + Environment.NewLine + "[Truncated]";
    }

    public async System.Threading.Tasks.Task LoadAsync()
    {
        // With no facade or id there is nothing to load, so the status just shows the existing
        // StatusText.
        if (_materialFacade is null || string.IsNullOrWhiteSpace(_materialId))
        {
            StatusMessage = StatusText;
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading material...";

            var material = await _materialFacade.GetMaterialAsync(_materialId);
            Title = material.Title;
            // MaterialType keeps its current value when the loaded one is null. The other fields
            // are copied as they are.
            MaterialType = material.MaterialType ?? MaterialType;
            SourceType = material.SourceType;
            LanguageCode = material.LanguageCode;
            SummaryText = material.SummaryText;
            ContentText = material.ContentText;

            // The collections are cleared and refilled rather than replaced, so bindings to these
            // ObservableCollection instances see the new items.
            ChunkSummaries.Clear();
            foreach (var item in material.ChunkSummaries)
            {
                ChunkSummaries.Add(item);
            }

            LinkedArtifactTitles.Clear();
            foreach (var item in material.LinkedArtifactTitles)
            {
                LinkedArtifactTitles.Add(item);
            }

            StatusMessage = "Ready.";
        }
        catch (System.Exception ex)
        {
            // On any exception, properties assigned before the failure keep their new values and
            // only the status reports the error.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Subject name resolution takes the first non-empty of display name, localized name, raw
    /// SubjectId and "General". The repository or the subject may be null, which leaves only the
    /// last two.
    /// </summary>
    private void ApplyActiveClassroomContext(NorraVio.Models.Classroom classroom)
    {
        _activeClassroom = classroom;
        SelectedClassroomId = classroom.Id;
        var subject = _subjectRepository?.GetById(classroom.SubjectId);
        var resolvedSubject = FirstNonEmpty(subject?.DisplayName, subject?.LocalizedName, classroom.SubjectId, "General");

        ActiveClassroomName = EmptyToDefault(classroom.Name, "Selected classroom");
        InheritedSubject = resolvedSubject;
        InheritedGradeLevel = classroom.GradeLevel?.Trim() ?? "";
        // Learning year is always cleared here, because the classroom supplies no value for it.
        InheritedLearningYear = "";
        // Prefers PerformanceLevel and uses the formatted AcademicLevel only when that is empty.
        InheritedStudentLevel = FirstNonEmpty(classroom.PerformanceLevel, FormatAcademicLevel(classroom.AcademicLevel));
        InheritedTargetGroupText = ComposeInheritedTargetGroup(
            classroom.InstitutionType,
            InheritedGradeLevel,
            InheritedStudentLevel);

        ClassroomContextText = $"{ActiveClassroomName} - {InheritedSubject} - {InheritedTargetGroupText}";
        HasActiveClassroom = true;

        // Reads IsOverrideContextEnabled as it currently stands, because this method does not
        // change it.
        ContextInfoText = IsOverrideContextEnabled
            ? "Override context is enabled for this material."
            : "Subject and target group are inherited from the active classroom.";
    }

    /// <summary>
    /// With an active classroom, the saved values go into the override fields. The override is
    /// switched on only if either one differs, ignoring case, from the inherited value. Saved
    /// "math" against inherited "Math" keeps the override off. Without a classroom, the values fill
    /// the manual Subject and TargetGroup instead.
    /// </summary>
    private void ApplyLoadedMaterialContext(NorraVio.Models.Material material)
    {
        var materialSubject = FirstNonEmpty(material.SubjectText, material.SubjectId, "General");
        var materialTargetGroup = FirstNonEmpty(material.TargetGroup, "General learners");

        if (HasActiveClassroom)
        {
            SubjectOverride = materialSubject;
            TargetGroupOverride = materialTargetGroup;
            IsOverrideContextEnabled =
                !string.Equals(materialSubject, InheritedSubject, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(materialTargetGroup, InheritedTargetGroupText, StringComparison.OrdinalIgnoreCase);
            if (IsOverrideContextEnabled)
            {
                // This only opens the advanced options and never closes them.
                IsAdvancedOptionsOpen = true;
            }
            return;
        }

        Subject = materialSubject;
        TargetGroup = materialTargetGroup;
    }

    private void RestoreSavedMaterialTeachingContext(NorraVio.Models.Material material)
    {
        // The saved classroom is reactivated only when it differs from the current selection and
        // the repository returns it unarchived.
        if (!string.IsNullOrWhiteSpace(material.ClassroomId) &&
            !string.Equals(material.ClassroomId, SelectedClassroomId, StringComparison.OrdinalIgnoreCase))
        {
            var classroom = _classroomRepository?.GetById(material.ClassroomId);
            if (classroom is not null && !classroom.IsArchived)
            {
                ApplyActiveClassroomContext(classroom);
                // The sequence and lesson options are reloaded for the new classroom with the
                // saved ids, and the method returns early so the selection below is skipped.
                LoadSequenceOptions(material.SequenceId, material.LessonId);
                return;
            }
        }

        // Otherwise the saved sequence and lesson are selected from the options already loaded.
        if (!string.IsNullOrWhiteSpace(material.SequenceId))
        {
            SelectSequenceById(material.SequenceId);
        }

        if (!string.IsNullOrWhiteSpace(material.LessonId))
        {
            SelectLessonById(material.LessonId);
        }
    }

    /// <summary>
    /// Clearing the override switch and its fields makes the ResolveEffective methods fall back to
    /// the manual Subject and TargetGroup.
    /// </summary>
    private void ApplyNoActiveClassroomContext()
    {
        _activeClassroom = null;
        SelectedClassroomId = null;
        HasActiveClassroom = false;

        ActiveClassroomName = "";
        InheritedSubject = "";
        InheritedGradeLevel = "";
        InheritedLearningYear = "";
        InheritedStudentLevel = "";
        InheritedTargetGroupText = "";
        IsOverrideContextEnabled = false;
        SubjectOverride = "";
        TargetGroupOverride = "";
        ContextInfoText = "No classroom selected. Subject and target group can be set manually.";
        ClassroomContextText = "No classroom selected. This material can be standalone.";
    }

    /// <summary>
    /// Priority is a trimmed, non-blank override while the override is enabled, then the inherited
    /// subject, then the manual Subject. Blank values fall to "General". If the override is enabled
    /// but SubjectOverride is "  ", the inherited subject is returned.
    /// </summary>
    private string ResolveEffectiveSubject()
    {
        if (HasActiveClassroom)
        {
            if (IsOverrideContextEnabled && !string.IsNullOrWhiteSpace(SubjectOverride))
            {
                return SubjectOverride.Trim();
            }

            return EmptyToDefault(InheritedSubject, "General");
        }

        return EmptyToDefault(Subject, "General");
    }

    /// <summary>
    /// Uses the same priority as the subject, with "General learners" as the fallback.
    /// </summary>
    private string ResolveEffectiveTargetGroup()
    {
        if (HasActiveClassroom)
        {
            if (IsOverrideContextEnabled && !string.IsNullOrWhiteSpace(TargetGroupOverride))
            {
                return TargetGroupOverride.Trim();
            }

            return EmptyToDefault(InheritedTargetGroupText, "General learners");
        }

        return EmptyToDefault(TargetGroup, "General learners");
    }

    private string BuildContextSourceText()
    {
        if (HasActiveClassroom)
        {
            if (IsOverrideContextEnabled)
            {
                // The label reads "manual / override" when either override field is non-blank,
                // even though each field on its own may still resolve to the inherited value.
                var hasCustomOverride = !string.IsNullOrWhiteSpace(SubjectOverride) || !string.IsNullOrWhiteSpace(TargetGroupOverride);
                if (hasCustomOverride)
                {
                    return "manual / override";
                }
            }

            var classroomName = EmptyToDefault(ActiveClassroomName, "selected classroom");
            return $"inherited from classroom {classroomName}";
        }

        return "manual";
    }

    /// <summary>
    /// EffectiveSubject and EffectiveTargetGroup are computed, so their change notifications must
    /// be raised after any input they read has changed.
    /// </summary>
    private void RaiseEffectiveContextChanged()
    {
        RaisePropertyChanged(nameof(EffectiveSubject));
        RaisePropertyChanged(nameof(EffectiveTargetGroup));
    }

    /// <summary>
    /// Options are appended without clearing, so this is meant to run once on empty collections.
    /// </summary>
    private void InitializeDraftOptions()
    {
        AddOptions(MaterialTypes, new[]
        {
            "Explanation",
            "Reading text",
            "Text Comprehension",
            "Listening Comprehension",
            "Discussion impulse",
            "Board summary",
            "Homework task",
            "Lesson starter",
            "Vocabulary support",
            "Differentiated support material"
        });

        AddOptions(TargetGroups, new[]
        {
            "Lower secondary",
            "Upper secondary",
            "Beginner",
            "Intermediate",
            "Advanced",
            "Mixed ability class",
            "Students with support needs"
        });

        AddOptions(LengthOptions, new[] { "Short", "Medium", "Detailed" });
        AddOptions(DifficultyOptions, new[] { "Accessible", "Standard", "Challenging" });
        AddOptions(ToneOptions, new[]
        {
            "Clear and simple",
            "Student-friendly",
            "Exam-oriented",
            "Academic",
            "Narrative",
            "Playful",
            "Supportive / scaffolding"
        });
        AddOptions(DifferentiationLevelOptions, new[]
        {
            "Standard",
            "Easier",
            "More challenging",
            "LRS-friendly",
            "DaZ / DaF support",
            "Custom"
        });
        AddOptions(OutputFormatOptions, new[]
        {
            "Student version + solutions",
            "Student version + focus + solutions",
            "Student version + didactic remarks",
            "Student version + focus + solutions + didactic remarks",
            "Student page only",
            "Student page + solution",
            "Student page + teacher notes",
            "Student page + didactic remarks",
            "Student page + teacher notes + didactic remarks",
            "Teacher version",
            "Student page + solution + didactic remarks",
            "Full teaching package"
        });
        AddOptions(FocusOutputModeOptions, new[]
        {
            "Auto",
            "Off",
            "Teacher-only",
            "Student-visible support"
        });
        // MaximumWizardCount is the largest choice, which matches the upper clamp bound in
        // ClampWizardCount.
        AddOptions(NumberOfItemsOptions, new[] { 4, 6, 8, 10, 12, 16, MaximumWizardCount });
        AddOptions(SecondaryNumberOfItemsOptions, new[] { 2, 3, 4, 5, 6 });
    }

    /// <summary>
    /// Keeps value within 1..MaximumWizardCount and sets reason to empty when nothing changed.
    /// Example: value 0 with label "Items" returns 1 with reason "Items below 1; clamped to 1.".
    /// </summary>
    private static int ClampWizardCount(int value, string label, out string reason)
    {
        if (value < 1)
        {
            reason = $"{label} below {1}; clamped to {1}.";
            return 1;
        }

        if (value > MaximumWizardCount)
        {
            reason = $"{label} above {MaximumWizardCount}; clamped to {MaximumWizardCount}.";
            return MaximumWizardCount;
        }

        reason = string.Empty;
        return value;
    }

    private void TrackCountClamp(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        // Reasons are joined with a space, so several clamps add up in one message. Nothing here
        // resets the flag.
        _countInputClamped = true;
        _countInputClampReason = string.IsNullOrWhiteSpace(_countInputClampReason)
            ? reason
            : $"{_countInputClampReason} {reason}";
    }

    private static void AddOptions(ObservableCollection<string> target, string[] options)
    {
        foreach (var option in options)
        {
            target.Add(option);
        }
    }

    private static void AddOptions(ObservableCollection<int> target, int[] options)
    {
        foreach (var option in options)
        {
            target.Add(option);
        }
    }

    /// <summary>
    /// Returns the trimmed value, or fallback when value is null, empty or whitespace-only.
    /// </summary>
    private static string EmptyToDefault(string value, string fallback)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    private static string MapAiErrorMessage(AiTaskResult result)
    {
        return AiErrorMessageFormatter.Format(result);
    }

    /// <summary>
    /// Replaces all AI debug display state from the result. A null snapshot gives an empty prompt
    /// preview. The debug panel is collapsed again.
    /// </summary>
    private void ApplyAiDebugSnapshot(AiTaskResult result)
    {
        LastAiDebugSnapshot = result.DebugSnapshot;
        AiDebugSummaryText = FormatAiDebugSummaryText(result.DebugSnapshot);
        AiPromptPreviewText = result.DebugSnapshot?.PromptPreview ?? "";
        LastAiDebugText = FormatAiDebugText(result);
        IsAiDebugExpanded = false;
    }

    private void MarkUiCancellationHandled(
        string handledAt,
        AiTaskResult result,
        bool lateResultIgnored,
        Exception exception = null)
    {
        // Uses the result's snapshot, or the last stored one when result or its snapshot is null.
        // Without either, nothing is marked.
        var snapshot = result?.DebugSnapshot ?? LastAiDebugSnapshot;
        if (snapshot is null)
        {
            return;
        }

        var cancellationException = exception is null
            ? ""
            : $"; UiCancellationExceptionType={exception.GetType().Name}";
        // Appends the cancellation markers to the existing provider details. The snapshot object
        // is changed in place, so LastAiDebugSnapshot may already point to the same instance.
        snapshot.ProviderDebugDetails =
            $"{snapshot.ProviderDebugDetails}; UiCancellationHandled=true; " +
            $"UiCancellationHandledAt={handledAt}; LateAiResultIgnoredAfterCancel={lateResultIgnored}" +
            cancellationException;
        snapshot.IsCanceled = true;
        snapshot.AiRequestCanceled = true;

        LastAiDebugSnapshot = snapshot;
        AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
        // The full debug text is rebuilt only when a result is given. Otherwise the previous text
        // is kept.
        LastAiDebugText = result is null ? LastAiDebugText : FormatAiDebugText(result);
    }
}
