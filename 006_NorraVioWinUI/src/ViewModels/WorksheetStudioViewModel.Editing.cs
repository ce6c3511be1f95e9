/*
 * Loads, edits and saves one worksheet and its ordered sections. InitializeAsync fills the editor
 * from the navigation parameter in one of three ways: a new draft, a worksheet id that no longer
 * exists, or a stored worksheet. The editing methods change the WorksheetSections collection and
 * SelectedWorksheetSection in memory. TryPersistWorksheet validates those edits and writes them in
 * one SaveAggregate call. _loadedWorksheet decides whether a save inserts or updates. Methods that
 * navigate away first keep the unsaved edits as a draft, and outcomes are reported through
 * StatusText and the app status message service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Each branch finishes synchronously and returns a completed task. The branch is chosen by
    /// parameter.IsNew, and otherwise by whether the repository still holds WorksheetId.
    /// </summary>
    public Task InitializeAsync(WorksheetStudioNavigationParameter parameter)
    {
        // This flag stays true for the whole load. It is cleared in the finally block, so an
        // exception part-way through cannot leave it set.
        _isInitializing = true;
        try
        {
            // The draft id comes from the parameter when it normalizes to a value. Otherwise it is
            // a freshly created id.
            _draftInstanceId = NormalizeDraftInstanceId(parameter.DraftInstanceId) ?? CreateDraftInstanceId();
            LoadOptions();
            ResetState();

            if (parameter.IsNew)
            {
                // A new worksheet reuses the draft instance id as its id. TryPersistWorksheet
                // keeps a non-blank WorksheetId as the record Id on first save, so the stored
                // worksheet ends up with this same id.
                WorksheetId = _draftInstanceId;
                var initialContext = ResolveInitialTeachingContext(parameter.ClassroomId, parameter.SequenceId, parameter.LessonId);
                ClassroomId = initialContext.ClassroomId;
                LoadClassroomContext(ClassroomId);
                ApplyNewDefaults(parameter);
                LoadSequenceOptions();
                // Each option list is loaded just before its selection is applied, in classroom,
                // sequence, lesson order. New worksheets pass prefillObjectives true.
                SelectSequenceOption(ResolveInitialSequenceId(initialContext.SequenceId), prefillObjectives: true);
                LoadLessonOptions();
                SelectLessonOption(initialContext.LessonId, prefillObjectives: true);
                LoadAvailableMaterialsAsync();
                LoadWorksheetSourceOptions();
                ApplyActiveSelectionContext();
                ApplyDefaultWorksheetAiOperationMode();
                // The draft restore runs only after every default and context value has been
                // applied in this branch.
                var restored = RestoreDraftSnapshotIfAvailable();
                StatusText = restored
                    ? "Unsaved worksheet draft restored."
                    : HasClassroom
                        ? "Ready to create a classroom-linked worksheet."
                        : "Ready to create a standalone worksheet.";
                if (restored)
                {
                    _appStatusMessageService.ShowInfo("Unsaved worksheet draft restored.", duration: TimeSpan.FromSeconds(5), sourceArea: "Worksheets");
                }
                return Task.CompletedTask;
            }

            // The id is trimmed before lookup, so " abc " and "abc" resolve to the same worksheet.
            WorksheetId = parameter.WorksheetId.Trim();
            var worksheet = _worksheetRepository.GetById(WorksheetId);
            if (worksheet is null)
            {
                // While this flag is set, TryPersistWorksheet refuses to save. The editor is still
                // populated with new-worksheet defaults so the page has usable options.
                _wasWorksheetMissing = true;
                ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
                LoadClassroomContext(ClassroomId);
                ApplyNewDefaults(parameter);
                LoadSequenceOptions();
                SelectSequenceOption(ResolveInitialSequenceId(parameter.SequenceId), prefillObjectives: true);
                LoadLessonOptions();
                SelectLessonOption(parameter.LessonId, prefillObjectives: true);
                LoadAvailableMaterialsAsync();
                StatusText = "Worksheet not found. Return to Worksheet and refresh the list.";
                return Task.CompletedTask;
            }

            // Keeping the loaded instance makes TryPersistWorksheet update this object with isNew
            // false, rather than create a new record.
            _loadedWorksheet = worksheet;
            RaiseWorksheetIdentityPropertiesChanged();
            ClassroomId = worksheet.ClassroomId ?? "";
            LoadClassroomContext(ClassroomId);
            Title = worksheet.Title;
            WorksheetType = string.IsNullOrWhiteSpace(worksheet.WorksheetType) ? "Worksheet" : worksheet.WorksheetType;
            // The stored date is UTC and shown in local time. TryPersistWorksheet converts it back
            // with ToUniversalTime when saving.
            WorksheetDate = worksheet.WorksheetDate is null
                ? null
                : new DateTimeOffset(worksheet.WorksheetDate.Value.ToLocalTime());
            SelectedSchoolYear = string.IsNullOrWhiteSpace(worksheet.SchoolYear) ? ResolveDefaultSchoolYear() : worksheet.SchoolYear;
            SelectedTerm = string.IsNullOrWhiteSpace(worksheet.Term) ? _termSuggestionService.GetDefaultTerm() : worksheet.Term;
            // LengthMinutes is edited as text. A stored 0 or negative value shows as "45", and 30
            // shows as "30". Saving parses the text back with int.TryParse.
            LengthMinutes = worksheet.LengthMinutes <= 0 ? "45" : worksheet.LengthMinutes.ToString();
            LessonPlanTargetLengthMinutes = LengthMinutes;
            LearningObjectives = worksheet.LearningObjectives ?? "";
            EvaluationObjectives = worksheet.EvaluationObjectives ?? "";
            Notes = worksheet.Notes ?? "";
            IncludeSources = worksheet.IncludeSources;
            // A missing points value is shown as NaN in the input. Saving writes
            // PointsPerAnswerOverride, not this field.
            PointsPerAnswerInput = worksheet.PointsPerAnswer ?? double.NaN;

            LoadSequenceOptions();
            // Existing worksheets pass prefillObjectives false. The objectives assigned above come
            // from the stored record.
            SelectSequenceOption(worksheet.SequenceId, prefillObjectives: false);
            LoadLessonOptions();
            SelectLessonOption(worksheet.LessonId, prefillObjectives: false);
            // Display properties are computed before each section enters the collection, so the
            // list never shows an unrefreshed section.
            foreach (var section in _sectionRepository.GetByWorksheetId(worksheet.Id))
            {
                RefreshSectionDisplayProperties(section);
                WorksheetSections.Add(section);
            }

            LoadAvailableMaterialsAsync();
            LoadWorksheetSourceOptions();
            ApplyDefaultWorksheetAiOperationMode();
            // The persisted snapshot is taken before any draft is restored. It therefore reflects
            // the stored worksheet, not the restored edits.
            CapturePersistedEditorSnapshot();
            var restoredChanges = RestoreDraftSnapshotIfAvailable();
            StatusText = restoredChanges ? "Unsaved worksheet draft restored." : "Worksheet loaded.";
            _appStatusMessageService.ShowInfo(StatusText, sourceArea: "Worksheets");
            ApplyActiveContext(worksheet);
            return Task.CompletedTask;
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Lesson materials are merged with sequence materials and deduplicated by id,
    /// case-insensitively, keeping the first copy. Lesson copies come first, so they win. Example:
    /// lesson A and sequence A, B give A (lesson copy) and B, ordered newest UpdatedAt first, then
    /// by title. When only a lesson is set, repository order is kept. When the result is empty and
    /// a classroom exists, classroom materials are used instead.
    /// </summary>
    public Task LoadAvailableMaterialsAsync()
    {
        AvailableMaterials.Clear();
        SelectedAvailableMaterial = null;

        IReadOnlyList<Material> lessonMaterials = LessonId.Length > 0
            ? _materialRepository.GetByLessonId(LessonId)
            : Array.Empty<Material>();
        var materials = lessonMaterials;

        if (SequenceId.Length > 0)
        {
            materials = materials
                .Concat(_materialRepository.GetBySequenceId(SequenceId))
                .GroupBy(material => material.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderByDescending(material => material.UpdatedAt)
                .ThenBy(material => material.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (materials.Count == 0 && HasClassroom)
        {
            materials = _materialRepository
                .GetByClassroomId(ClassroomId)
                .OrderByDescending(material => material.UpdatedAt)
                .ThenBy(material => material.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Visible teacher-material context items are keyed by their lookup key. Items with a blank
        // key are dropped, and duplicate keys keep the first item.
        var contextMaterials = _contextManagerViewModel.GetVisibleContextItems()
            .Where(item => item.SourceKind == ContextSourceKind.TeacherMaterial)
            .GroupBy(ResolveContextMaterialLookupKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var missingContextCount = 0;
        var ignoredCount = 0;
        var pausedCount = 0;
        // A material is offered only if it has a matching context item that is neither ignored nor
        // paused. All other materials are skipped.
        foreach (var material in materials)
        {
            if (!contextMaterials.TryGetValue(material.Id, out var contextItem))
            {
                missingContextCount++;
                continue;
            }

            if (ContextPromptCandidateFilter.IsIgnored(contextItem))
            {
                ignoredCount++;
                continue;
            }

            if (ContextPromptCandidateFilter.IsPaused(contextItem))
            {
                pausedCount++;
                continue;
            }

            // Parts are loaded only for materials that pass the filter, and they are attached to
            // the material object itself.
            material.Parts = _materialPartRepository.GetByMaterialId(material.Id).ToList();
            AvailableMaterials.Add(material);
        }

        HasAvailableMaterials = AvailableMaterials.Count > 0;
        AvailableMaterialsStatusText = HasAvailableMaterials
            ? $"{AvailableMaterials.Count} material(s) available for the selected context."
            : "No materials found for the selected context.";

        // Section display properties and context slots are refreshed after the list is rebuilt,
        // because they are recomputed against the new material set.
        RefreshWorksheetSectionDisplayProperties();
        RefreshWorksheetContextSlots();

        return Task.CompletedTask;
    }

    public void AddSection()
    {
        // SortOrder is the current count, so a new section goes at the end. With three sections it
        // gets SortOrder 3.
        var section = new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = WorksheetId,
            SortOrder = WorksheetSections.Count,
            SectionType = "Exercise",
            Title = "New section",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        RefreshSectionDisplayProperties(section);
        WorksheetSections.Add(section);
        SelectedWorksheetSection = section;
        StatusText = "Worksheet section added.";
        _appStatusMessageService.ShowInfo("Worksheet section added.", sourceArea: "Worksheets");
    }

    public void RemoveSelectedSection()
    {
        // The Contains check rejects a selection that refers to a section no longer in the
        // collection.
        if (SelectedWorksheetSection is null || !WorksheetSections.Contains(SelectedWorksheetSection))
        {
            StatusText = "Select a worksheet section first.";
            return;
        }

        WorksheetSections.Remove(SelectedWorksheetSection);
        SelectedWorksheetSection = null;
        // ReorderSections runs after removal, as it also does before every save.
        ReorderSections();
        StatusText = "Worksheet section removed.";
        _appStatusMessageService.ShowInfo("Worksheet section removed.", sourceArea: "Worksheets");
    }

    /// <summary>
    /// Only the section list is emptied; referenced materials stay untouched. The return value is
    /// the number removed, and 0 means nothing changed.
    /// </summary>
    public int ClearAllSections()
    {
        var count = WorksheetSections.Count;
        if (count == 0)
        {
            StatusText = "Worksheet has no sections to clear.";
            return 0;
        }

        WorksheetSections.Clear();
        SelectedWorksheetSection = null;
        StatusText = $"Removed {count} worksheet section(s). Referenced materials were not deleted.";
        _appStatusMessageService.ShowInfo($"Removed {count} worksheet sections.", sourceArea: "Worksheets");
        // When an AI debug snapshot exists, the clear is recorded on it and its display properties
        // are re-raised.
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.WorksheetClearAllSectionsUsed = true;
            LastAiDebugSnapshot.ClearedSectionCount = count;
            RaiseAiDebugDisplayPropertiesChanged();
        }

        return count;
    }

    /// <summary>
    /// -1 moves the selection toward the top and 1 moves it toward the bottom.
    /// </summary>
    public void MoveSelectedSectionUp() => MoveSelectedSection(-1);

    public void MoveSelectedSectionDown() => MoveSelectedSection(1);

    public void AddSelectedMaterialToWorksheet()
    {
        if (SelectedAvailableMaterial is null)
        {
            StatusText = "Select a material first.";
            return;
        }

        var now = DateTime.UtcNow;
        // The section type falls back from StudioMaterialType to MaterialType to "Exercise".
        // Content stays empty because the section points at the material through MaterialId.
        // SolutionReferenceId is always set, but SolutionReference is filled only when
        // IncludeSolutions is on.
        var section = new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = WorksheetId,
            SortOrder = WorksheetSections.Count,
            SectionType = FirstNonEmpty(SelectedAvailableMaterial.StudioMaterialType, SelectedAvailableMaterial.MaterialType.ToString(), "Exercise"),
            Title = FirstNonEmpty(SelectedAvailableMaterial.Title, "Untitled material"),
            MaterialId = SelectedAvailableMaterial.Id,
            Content = "",
            SolutionReferenceId = ResolveMaterialSolutionReferenceId(SelectedAvailableMaterial),
            SolutionReference = IncludeSolutions ? ResolveMaterialSolution(SelectedAvailableMaterial) : null,
            CreatedAt = now,
            UpdatedAt = now
        };

        RefreshSectionDisplayProperties(section);
        WorksheetSections.Add(section);
        SelectedWorksheetSection = section;
        RefreshWorksheetContextSlots();
        StatusText = "Material added as a new worksheet section.";
        _appStatusMessageService.ShowSuccess("Material added to worksheet.", sourceArea: "Worksheets");
    }

    private void ContextManagerService_WorksheetSectionAdded(
        object? sender,
        ContextWorksheetSectionAddedEventArgs e)
    {
        // Events for another worksheet (compared case-insensitively) are ignored. So are events
        // for a section id already present, so a repeated event cannot add the same section twice.
        if (!string.Equals(e.WorksheetId, WorksheetId, StringComparison.OrdinalIgnoreCase)
            || WorksheetSections.Any(section => string.Equals(section.Id, e.Section.Id, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        RefreshSectionDisplayProperties(e.Section);
        WorksheetSections.Add(e.Section);
        SelectedWorksheetSection = e.Section;
        RefreshWorksheetContextSlots();
        StatusText = "Context material added as a new worksheet section.";
    }

    public void OpenSelectedMaterialAsCopy()
    {
        if (SelectedAvailableMaterial is null)
        {
            StatusText = "Select a material first.";
            return;
        }

        // The draft is kept before navigating, so unsaved edits survive leaving the studio.
        PreserveDraftIfUnsaved();

        _navigationService.NavigateToMaterialWizardForMaterial(SelectedAvailableMaterial.Id, openAsCopy: true);
    }

    public void OpenSelectedSectionMaterialAsCopy()
    {
        var materialId = SelectedWorksheetSection?.MaterialId;
        if (string.IsNullOrWhiteSpace(materialId))
        {
            StatusText = "Select a worksheet section with a referenced material first.";
            return;
        }

        // The section's MaterialId is used, not the available-material selection.
        PreserveDraftIfUnsaved();

        _navigationService.NavigateToMaterialWizardForMaterial(materialId, openAsCopy: true);
    }

    public void CreateMaterialForWorksheet()
    {
        // This calls PreserveCurrentWorksheetAsDraft, whereas the other navigation methods call
        // PreserveDraftIfUnsaved.
        PreserveCurrentWorksheetAsDraft();
        _navigationService.NavigateTo(
            "material",
            forceReload: true);
    }

    public void SaveSelectedGeneratedSectionAsMaterial()
    {
        if (SelectedWorksheetSection is null)
        {
            StatusText = "Select a generated custom section first.";
            return;
        }

        SaveGeneratedSectionAsMaterial(SelectedWorksheetSection, updateStatus: true);
    }

    /// <summary>
    /// A validation failure returns quietly, because TryPersistWorksheet has already set
    /// StatusText. An exception is reported as an error, and the in-memory edits stay for a retry.
    /// </summary>
    public Task SaveAsync()
    {
        try
        {
            if (!TryPersistWorksheet(navigateAfterSave: true, out _))
            {
                return Task.CompletedTask;
            }
        }
        catch (Exception)
        {
            StatusText = "Worksheet could not be saved. Your changes are still available to retry.";
            _appStatusMessageService.ShowError("Worksheet could not be saved. Your changes are still available.", sourceArea: "Worksheets");
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }

    public bool TryPrepareCurrentWorksheetForReview(out string worksheetId)
    {
        worksheetId = string.Empty;

        // Review needs at least one section that is neither a solution nor a teacher-notes section
        // and that has content or a referenced material.
        var hasContent = WorksheetSections.Any(section =>
            !IsSolutionSection(section)
            && !IsTeacherNotesSection(section)
            && (!string.IsNullOrWhiteSpace(section.Content)
                || !string.IsNullOrWhiteSpace(section.MaterialId)));
        if (!hasContent)
        {
            StatusText = "Add worksheet tasks before reviewing the worksheet.";
            return false;
        }

        try
        {
            // The worksheet is saved without navigating, and its id is handed back for the review
            // step.
            if (!TryPersistWorksheet(navigateAfterSave: false, out var savedWorksheet) || savedWorksheet is null)
            {
                return false;
            }

            worksheetId = savedWorksheet.Id;
            return true;
        }
        catch (Exception)
        {
            StatusText = "The current worksheet could not be prepared for review. Your edits are still available.";
            return false;
        }
    }

    /// <summary>
    /// The checks run in this order: title, missing worksheet, length, item selection, sources. The
    /// first failure sets StatusText and returns false before the repository is touched.
    /// </summary>
    private bool TryPersistWorksheet(bool navigateAfterSave, out TeachingWorksheet? persistedWorksheet)
    {
        persistedWorksheet = null;
        var title = Title.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText = "Enter a worksheet title before saving.";
            return false;
        }

        if (_wasWorksheetMissing)
        {
            StatusText = "This worksheet is no longer available.";
            return false;
        }

        // "45" parses to 45. "0", "-5" and "abc" are all rejected.
        if (!int.TryParse(LengthMinutes, out var lengthMinutes) || lengthMinutes <= 0)
        {
            StatusText = "Enter a valid worksheet length in minutes.";
            return false;
        }

        var invalidSection = WorksheetSections.FirstOrDefault(section =>
            !MaterialItemSelectionService.IsValidSelectionSyntax(section.ItemSelection));
        if (invalidSection is not null)
        {
            StatusText = $"Fix the item selection for \"{FirstNonEmpty(invalidSection.Title, "Untitled section")}\" before saving.";
            return false;
        }
        // Source references are validated first, and their validity is checked only when
        // IncludeSources is on.
        ValidateSourceReferences();
        if (IncludeSources && SourceReferences.Any(source => source.IsIncluded && !source.IsConfigurationValid))
        {
            StatusText = "Fix unavailable source representations before saving or printing.";
            return false;
        }

        var now = DateTime.UtcNow;
        // The loaded instance is updated in place. Otherwise a new record uses WorksheetId, or a
        // new GUID if that is blank.
        var worksheet = _loadedWorksheet ?? new TeachingWorksheet
        {
            Id = string.IsNullOrWhiteSpace(WorksheetId) ? Guid.NewGuid().ToString("N") : WorksheetId,
            CreatedAt = now
        };

        worksheet.ClassroomId = EmptyToNull(ClassroomId);
        worksheet.SequenceId = EmptyToNull(SequenceId);
        worksheet.LessonId = EmptyToNull(LessonId);
        worksheet.Title = title;
        // A type not in WorksheetTypeOptions is saved as "Worksheet".
        worksheet.WorksheetType = WorksheetTypeOptions.Contains(WorksheetType) ? WorksheetType : "Worksheet";
        worksheet.WorksheetDate = WorksheetDate?.DateTime.ToUniversalTime();
        worksheet.SchoolYear = EmptyToNull(SelectedSchoolYear);
        worksheet.Term = EmptyToNull(SelectedTerm);
        worksheet.LengthMinutes = lengthMinutes;
        worksheet.LearningObjectives = EmptyToNull(LearningObjectives);
        worksheet.EvaluationObjectives = EmptyToNull(EvaluationObjectives);
        worksheet.Notes = EmptyToNull(Notes);
        worksheet.IncludeSources = IncludeSources;
        worksheet.PointsPerAnswer = PointsPerAnswerOverride;
        worksheet.UpdatedAt = now;

        // isNew is read before _loadedWorksheet is assigned below. Computing it later would mark
        // every first save as an update.
        var isNew = _loadedWorksheet is null;
        // Sections are renumbered before the list is copied, so the saved SortOrder values match
        // the on-screen order.
        ReorderSections();

        _worksheetRepository.SaveAggregate(
            worksheet,
            WorksheetSections.ToList(),
            SourceReferences.ToList(),
            isNew);

        // After the first save, WorksheetId and _loadedWorksheet point to the stored record, so
        // the next save is an update.
        if (isNew)
        {
            WorksheetId = worksheet.Id;
            _loadedWorksheet = worksheet;
            RaiseWorksheetIdentityPropertiesChanged();
        }

        PersistActiveContext(worksheet);
        ApplyActiveContext(worksheet);
        CapturePersistedEditorSnapshot();
        // Draft entries are removed only after a successful write. The key is built after
        // WorksheetId has been updated.
        DraftSnapshots.Remove(BuildDraftSnapshotKey());
        _sessionDraftRegistry.Remove(BuildSessionDraftId(_draftInstanceId));
        StatusText = "Worksheet saved.";
        _appStatusMessageService.ShowSuccess("Worksheet saved.", sourceArea: "Worksheets");
        persistedWorksheet = worksheet;

        // Navigation happens last, once all state and snapshots reflect the saved worksheet.
        if (navigateAfterSave)
        {
            _navigationService.NavigateTo("worksheet", forceReload: true);
        }

        return true;
    }

    public void Cancel()
    {
        // The draft is kept and the list page is opened without forcing a reload.
        PreserveDraftIfUnsaved();
        _navigationService.NavigateTo("worksheet", forceReload: false);
    }

    public void GenerateWorksheetPlaceholder()
    {
        var generationMaterials = ResolveGenerationMaterials();
        // Generated sections are appended, and startOrder is the current count. With two existing
        // sections it is 2, and the appended-sections note is added to the status.
        var startOrder = WorksheetSections.Count;
        var generated = BuildGeneratedSections(generationMaterials, startOrder);

        foreach (var section in generated)
        {
            WorksheetSections.Add(section);
        }

        // The first generated section is selected, or the selection becomes null when nothing was
        // generated.
        SelectedWorksheetSection = generated.FirstOrDefault();
        var appendedText = startOrder > 0 ? " Generated sections were appended below existing sections." : "";
        var materialsText = generationMaterials.Count == 0
            ? "No materials were available, so a generic structure was created."
            : $"Used {generationMaterials.Count} material(s).";
        GenerationStatusText = $"Generated {generated.Count} editable section(s). {materialsText}{appendedText}";
        StatusText = GenerationStatusText;
    }

}
