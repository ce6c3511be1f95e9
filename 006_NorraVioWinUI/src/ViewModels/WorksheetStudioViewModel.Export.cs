/*
 * Turns the worksheet studio's sections into outputs and keeps the editor state around them.
 * Outputs include an AI-written solution key, student and teacher DOCX/PDF files, print previews,
 * clipboard text and a two-audience package preview. DOCX, PDF, print and clipboard first call
 * TryPersistWorksheet, then take an ordered snapshot of the sections, build a package for one
 * audience and pass it to a document service. The package preview skips persisting and works
 * straight from the editor state. Results are reported through StatusText and, on some paths, the
 * app status message service. The file also handles deletion, section edits, option lists and
 * checks on how required sources were used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Builds a solution key from the current tasks and appends it as a new section. Sections typed
    /// as solutions or teacher notes are excluded, so an existing key or teacher notes are not sent
    /// to the AI as tasks.
    /// </summary>
    public async Task CreateSolutionAsync()
    {
        // The visibility flag doubles as the precondition for this command, and the status text
        // explains both reasons it can be hidden.
        if (CreateSolutionVisibility != Microsoft.UI.Xaml.Visibility.Visible)
        { StatusText = "A solution is already available, or the worksheet has no unsolved task."; return; }
        // Blank sections are filtered only after ResolveExportSectionContent runs. A section with
        // a title and instructions but no resolved content is therefore dropped. Sorting happens
        // last, so numbering follows SortOrder.
        var tasks = WorksheetSections
            .Where(section => !IsSolutionSection(section) && !IsTeacherNotesSection(section))
            .Select(CloneSection)
            .Select(ResolveExportSectionContent)
            .Where(section => !string.IsNullOrWhiteSpace(section.Content))
            .OrderBy(section => section.SortOrder)
            .ToList();
        // Reached when every remaining section resolved to blank content, even if the worksheet
        // has sections.
        if (tasks.Count == 0)
        { StatusText = "Cannot create a solution because the current worksheet tasks could not be loaded."; return; }
        // Numbering uses position in the sorted list, not SortOrder. Sections with SortOrder 10
        // and 40 become "Section 1: …" and "Section 2: …", separated by a blank line. Title,
        // instructions and content within one section are separated by "\n".
        var taskText = string.Join(System.Environment.NewLine + System.Environment.NewLine, tasks.Select((section, index) => $"Section {index + 1}: {section.Title}\n{section.Instructions}\n{section.Content}"));
        // The 30000-character limit applies only to the joined task text. The title and objectives
        // added to UserInstructions below are not counted.
        if (taskText.Length > 30000)
        { StatusText = "The current worksheet is too long for one solution request."; return; }
        // Busy is set before the try so that the finally block always clears it, including on
        // early returns from inside the try.
        IsAiBusy = true; StatusText = "Creating a solution for the current worksheet…";
        try
        {
            var request = new NorraVio.WinUI.Models.Ai.AiTaskRequest
            {
                TaskKind = NorraVio.WinUI.Models.Ai.AiTaskKind.WorksheetSolution,
                ClassroomId = ClassroomId,
                SequenceId = SequenceId,
                LessonId = LessonId,
                WorksheetId = WorksheetId,
                Subject = Subject,
                GradeLevel = GradeLevel,
                LearningObjective = LearningObjectives,
                AddressingMode = _loadedClassroom?.AddressingMode,
                FormalityLevel = _loadedClassroom?.FormalityLevel,
                OutputFormat = "Plain text",
                IncludeStudentPage = false,
                IncludeSolutions = true,
                UserInstructions = "Create an accurate teacher solution key for every assessable task in this complete current worksheet. Preserve section order and numbering. Do not invent tasks. Return only the solution key.\n\n" + $"Worksheet: {Title}\nLearning objectives: {LearningObjectives}\nEvaluation objectives: {EvaluationObjectives}\n\n{taskText}"
            };
            // Provider options are created for the same task kind as the request, so the solution
            // request uses the WorksheetSolution provider settings.
            var result = await _aiTaskService.RunAsync(request, _aiProviderOptionsFactory.CreateForTask(NorraVio.WinUI.Models.Ai.AiTaskKind.WorksheetSolution));
            // A failed result or an empty output both end here, and the service's error message is
            // shown when one is given.
            if (!result.Success || string.IsNullOrWhiteSpace(result.OutputText))
            { StatusText = result.ErrorMessage ?? "A solution could not be generated."; return; }
            // ResolveNextSortOrder places the key after the existing sections. It is then
            // selected, and IncludeSolutions is switched on so later outputs pick it up.
            var section = CreateGeneratedSection(ResolveNextSortOrder(), "Solution", "Solution Key", "Teacher reference", result.OutputText.Trim());
            WorksheetSections.Add(section);
            SelectedWorksheetSection = section;
            IncludeSolutions = true;
            StatusText = "Solution generated for the current worksheet. Review it before use.";
        }
        catch (System.Exception)
        {
            // Any exception from the request or section creation ends here with a generic message;
            // the busy flag is still cleared in finally.
            StatusText = "The worksheet solution could not be generated.";
        }
        finally
        {
            IsAiBusy = false;
        }
    }

    /// <summary>
    /// The suffix passed here is the same as the audience and is only used when building the
    /// suggested file name.
    /// </summary>
    public Task ExportStudentVersionDocxAsync() => ExportWorksheetVersionDocxAsync("Student", "Student", "Student DOCX exported.", "Could not export DOCX.");
    public Task ExportTeacherVersionDocxAsync() => ExportWorksheetVersionDocxAsync("Teacher", "Teacher", "Teacher DOCX exported.", "Could not export DOCX.");
    public Task ExportStudentVersionPdfAsync() => ExportWorksheetVersionPdfAsync("Student", "Student", "Student PDF exported.", "Could not export Student PDF.");
    public Task ExportTeacherVersionPdfAsync() => ExportWorksheetVersionPdfAsync("Teacher", "Teacher", "Teacher PDF exported.", "Could not export Teacher PDF.");

    /// <summary>
    /// Builds both audience packages from one snapshot of the unsaved editor state. Nothing is
    /// persisted first, unlike the other output commands.
    /// </summary>
    public async Task OpenPackagePreviewAsync()
    {
        var sections = BuildExportSectionsSnapshot();
        var snapshot = new WorksheetOutputSnapshot(
            BuildCurrentWorksheetOutputModel(),
            sections,
            IncludeSources,
            SourceReferences.Select(CloneSourceReference).ToList(),
            "WorksheetStudioCurrentEditorSnapshot");

        var student = await _worksheetPackageService.BuildWorksheetDocumentOutputPackageAsync(snapshot, "Student");
        var teacher = await _worksheetPackageService.BuildWorksheetDocumentOutputPackageAsync(snapshot, "Teacher");
        var packages = new[] { student, teacher };
        // The preview opens if at least one of the two packages has sections; it stops only when
        // both are empty.
        if (packages.All(package => package.Sections.Count == 0))
        {
            StatusText = "There is no content to export yet.";
            return;
        }

        await _documentOutputPreviewService.ShowPreviewAsync(packages, "Worksheet Package Preview");
        StatusText = "Package preview opened.";
        _appStatusMessageService.ShowInfo("Preview opened.", null, null, "Worksheets");
    }

    public Task PrintStudentVersionAsync() => PrintWorksheetVersionAsync("Student", "Student print preview opened.", "Could not open student print preview.");
    public Task PrintTeacherVersionAsync() => PrintWorksheetVersionAsync("Teacher", "Teacher print preview opened.", "Could not open teacher print preview.");

    public void CopyStudentVersionToClipboard()
        => CopyAudienceVersionToClipboard("Student", "Student version copied to clipboard.", "Could not copy worksheet to clipboard.");

    public void CopyTeacherVersionToClipboard()
        => CopyAudienceVersionToClipboard("Teacher", "Teacher version copied to clipboard.", "Could not copy worksheet to clipboard.");

    /// <summary>
    /// When TryPersistWorksheet fails, this returns without setting StatusText, so any message
    /// comes from the persistence step.
    /// </summary>
    private void CopyAudienceVersionToClipboard(string audience, string successMessage, string failureMessage)
    {
        try
        {
            if (!TryPersistWorksheet(false, out var worksheet) || worksheet is null)
            {
                return;
            }

            var package = BuildWorksheetPackage(worksheet, BuildExportSectionsSnapshot(), audience);
            var text = _documentOutputTextFormatter.FormatPlainText(package);
            // CopyText's boolean result chooses between the two messages; its out value is
            // discarded.
            StatusText = _clipboardExportService.CopyText(text, package.Provenance, out _, null) ? successMessage : failureMessage;
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    /// <summary>
    /// DOCX and PDF export follow the same steps: persist, build the package, reject empty, pick a
    /// path, export, report. They differ in the services used and in PDF handling cancellation
    /// separately.
    /// </summary>
    private async Task ExportWorksheetVersionDocxAsync(string audience, string suffix, string successMessage, string failureMessage)
    {
        try
        {
            if (!TryPersistWorksheet(false, out var worksheet) || worksheet is null)
                return;

            var package = BuildWorksheetPackage(worksheet, BuildExportSectionsSnapshot(), audience);
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var suggestedFileName = _documentExportFileNameHelper.CreateDocxFileName(package.Title, suffix);
            var savePath = await _documentSavePickerService.PickDocxSavePathAsync(suggestedFileName);
            // A null or blank path from the picker is treated as the user cancelling, not as an
            // error.
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "DOCX export canceled.";
                _appStatusMessageService.ShowInfo("DOCX export canceled.", null, null, "Worksheets");
                return;
            }

            var exportResult = await _docxExportService.ExportAsync(package, savePath);
            // FirstNonEmpty prefers the export service's own error message and falls back to the
            // caller's failure text.
            StatusText = exportResult.Success ? successMessage : FirstNonEmpty(exportResult.ErrorMessage, failureMessage);
            if (exportResult.Success)
            {
                _appStatusMessageService.ShowSuccess(successMessage, null, null, "Worksheets");
            }
            else
            {
                _appStatusMessageService.ShowError("DOCX could not be exported.", null, null, "Worksheets");
            }
        }
        catch (Exception)
        {
            StatusText = failureMessage;
            _appStatusMessageService.ShowError("DOCX could not be exported.", null, null, "Worksheets");
        }
    }

    /// <summary>
    /// Unlike DOCX export, an OperationCanceledException here is reported as a cancellation and
    /// raises no error notification.
    /// </summary>
    private async Task ExportWorksheetVersionPdfAsync(string audience, string suffix, string successMessage, string failureMessage)
    {
        try
        {
            if (!TryPersistWorksheet(false, out var worksheet) || worksheet is null)
                return;

            var package = BuildWorksheetPackage(worksheet, BuildExportSectionsSnapshot(), audience);
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var suggestedFileName = _documentExportFileNameHelper.CreatePdfFileName(package.Title, suffix);
            var savePath = await _documentSavePickerService.PickPdfSavePathAsync(suggestedFileName);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "PDF export canceled.";
                _appStatusMessageService.ShowInfo("PDF export canceled.", null, null, "Worksheets");
                return;
            }

            var exportResult = await _pdfExportService.ExportAsync(package, savePath);
            StatusText = exportResult.Success ? successMessage : FirstNonEmpty(exportResult.ErrorMessage, failureMessage);
            if (exportResult.Success)
            {
                _appStatusMessageService.ShowSuccess(successMessage, null, null, "Worksheets");
            }
            else
            {
                _appStatusMessageService.ShowError("PDF could not be exported.", null, null, "Worksheets");
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = "PDF export canceled.";
        }
        catch (Exception)
        {
            StatusText = failureMessage;
            _appStatusMessageService.ShowError("PDF could not be exported.", null, null, "Worksheets");
        }
    }

    /// <summary>
    /// Print always opens a preview with fixed A4 portrait settings and the default formatting
    /// profile; only the audience varies.
    /// </summary>
    private async Task PrintWorksheetVersionAsync(string audience, string successMessage, string failureMessage)
    {
        try
        {
            if (!TryPersistWorksheet(false, out var worksheet) || worksheet is null)
                return;

            var package = BuildWorksheetPackage(worksheet, BuildExportSectionsSnapshot(), audience);
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to print yet.";
                return;
            }

            await _documentPrintService.ShowPrintPreviewAsync(package, new DocumentPrintOptions
            {
                Audience = audience,
                PaperSize = "A4",
                Orientation = "Portrait",
                FormattingProfile = "Default",
                ShowPreviewBeforePrint = true
            });
            StatusText = successMessage;
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    public void ClonePlaceholder() => StatusText = "Clone worksheet will be added later.";

    /// <summary>
    /// Runs synchronously and returns a completed task. A worksheet that has never been saved
    /// cannot be deleted.
    /// </summary>
    public Task DeleteAsync()
    {
        if (IsNew)
        {
            StatusText = "Save the worksheet before deleting it.";
            return Task.CompletedTask;
        }

        // The repository delete comes first, then draft snapshots for the same IDs are cleared.
        // The active context is reset only if it pointed to this worksheet, before navigating back
        // to the worksheet list.
        _worksheetRepository.Delete(WorksheetId);
        ClearDraftSnapshotsForDeletedWorksheet(WorksheetId, ClassroomId, SequenceId, LessonId);
        if (_activeTeachingContextService.ActiveWorksheetId == WorksheetId)
        {
            _activeTeachingContextService.SetActiveWorksheet(null);
        }

        StatusText = "Worksheet deleted.";
        _appStatusMessageService.ShowSuccess("Worksheet deleted.", null, null, "Worksheets");
        _navigationService.NavigateTo("worksheet", true);
        return Task.CompletedTask;
    }

    public void ContextSlotPlaceholder(string action)
    {
        RefreshWorksheetContextSlots();
        StatusText = "Worksheet context refreshed.";
    }

    public void StudioToolbarPlaceholder(string action) => StatusText = string.IsNullOrWhiteSpace(action)
        ? "Worksheet studio tools will be added later."
        : $"{action} for the worksheet studio will be added later.";

    /// <summary>
    /// Empty values fall back rather than overwrite. A blank sectionType keeps the current type, or
    /// "Exercise" if that is blank too, and a blank title becomes "Untitled section". Points are
    /// stored as given, with no range check here.
    /// </summary>
    public void ApplySectionEdit(WorksheetSection section, string sectionType, string title, string instructions, int? points, int? itemLimit, string? itemSelection)
    {
        section.SectionType = FirstNonEmpty(sectionType, section.SectionType, "Exercise");
        section.Title = FirstNonEmpty(title, "Untitled section");
        section.Instructions = instructions?.Trim() ?? "";
        // A limit of 0 or below, like null, clears the limit.
        section.ItemLimit = itemLimit is > 0 ? itemLimit : null;
        section.ItemSelection = string.IsNullOrWhiteSpace(itemSelection) ? null : itemSelection.Trim();
        section.Points = points;
        section.UpdatedAt = System.DateTime.UtcNow;
        RefreshSection(section);
        StatusText = "Worksheet section updated.";
        _appStatusMessageService.ShowInfo("Worksheet section updated.", null, null, "Worksheets");
    }

    /// <summary>
    /// Returns the text the cell should show. "abc" sets an error status and returns the old
    /// PointsDisplay. " 1200 " is clamped and returns "999", "-5" becomes "0", and blank clears
    /// Points to null and returns "".
    /// </summary>
    public string ApplyInlineSectionPointsText(WorksheetSection section, string? text)
    {
        var normalized = text?.Trim() ?? "";
        int? points = null;
        var pointsText = "";
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            if (!int.TryParse(normalized, out var parsedPoints))
            {
                StatusText = "Points must be empty or a whole number from 0 to 999.";
                return section.PointsDisplay;
            }

            points = System.Math.Clamp(parsedPoints, 0, 999);
            pointsText = points.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // When the value is unchanged, only the normalized text is returned. PointsDisplay and
        // UpdatedAt are left as they are.
        if (section.Points == points)
        {
            return pointsText;
        }

        section.Points = points;
        section.PointsDisplay = pointsText;
        section.UpdatedAt = System.DateTime.UtcNow;
        RefreshSection(section);
        // A value of 0 is stored as 0, not null, yet the message calls it cleared, the same as an
        // empty entry.
        StatusText = points is > 0
            ? $"Section points set to {points.Value}."
            : "Section points cleared for printing.";
        return pointsText;
    }

    /// <summary>
    /// Both option collections are cleared and refilled on each call. School years are computed
    /// relative to today's date.
    /// </summary>
    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        foreach (var year in _schoolYearService.GetSelectableSchoolYears(System.DateTime.Today))
            SchoolYearOptions.Add(year);
        TermOptions.Clear();
        foreach (var term in _termSuggestionService.GetTerms())
            TermOptions.Add(term);
    }

    /// <summary>
    /// The three options are added only when the list is empty, so repeated calls do not duplicate
    /// them.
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

        // The stored preference is normalized first. If no option matches, Short is chosen.
        var preferred = NormalizeLessonPlanDetailLevel(_preferencesRepository.Get().PreferredLessonPlanDetailLevel);
        // Assigning the backing field directly skips the property setter, so both change
        // notifications are raised by hand below.
        _selectedLessonPlanDetailLevelOption = LessonPlanDetailLevelOptions.FirstOrDefault(option => option.Value == preferred)
            ?? LessonPlanDetailLevelOptions.FirstOrDefault(option => option.Value == LessonPlanDetailLevel.Short);
        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevelOption));
        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevel));
    }

    /// <summary>
    /// Does nothing when no option is selected. A save failure is ignored, and the change
    /// notification is raised either way.
    /// </summary>
    private void PersistPreferredLessonPlanDetailLevel()
    {
        if (_selectedLessonPlanDetailLevelOption is null)
            return;

        try
        {
            var preferences = _preferencesRepository.Get();
            preferences.PreferredLessonPlanDetailLevel = SelectedLessonPlanDetailLevel.ToString();
            _preferencesRepository.Save(preferences);
        }
        catch (System.Exception)
        {
            // The generation choice is still usable for this session if persistence is unavailable.
        }

        RaisePropertyChanged(nameof(SelectedLessonPlanDetailLevel));
    }

    /// <summary>
    /// Unlike the solution request, this keeps solution, teacher-note and blank sections. The
    /// sections are only sorted by SortOrder, cloned and resolved for export.
    /// </summary>
    private IReadOnlyList<WorksheetSection> BuildExportSectionsSnapshot()
    {
        return WorksheetSections
            .OrderBy(section => section.SortOrder)
            .Select(CloneSection)
            .Select(ResolveExportSectionContent)
            .ToList();
    }

    /// <summary>
    /// Returns "" when there is no plan, when the plan deserializes to null, or when every required
    /// source was used. Otherwise it returns the warning also stored in SourceUsageWarningText.
    /// </summary>
    private string ValidateRequiredSourceUsage(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        // The warning is reset at the start of each call, so the early returns leave no stale
        // text.
        SourceUsageWarningText = "";
        if (!request.Parameters.TryGetValue("SourceUsagePlanJson", out var planJson)
            || string.IsNullOrWhiteSpace(planJson))
        {
            return "";
        }

        try
        {
            // A JSON literal null deserializes to null and is handled below. Malformed JSON throws
            // JsonException, the only exception caught here.
            var plan = System.Text.Json.JsonSerializer.Deserialize<SourceUsagePlan>(planJson);
            if (plan is null)
            {
                return "";
            }

            var planner = new SourceUsagePlanningService();
            var results = planner.DeriveUsage(plan, WorksheetSections.ToList());
            // As a side effect, the derived usage is written back into the request parameters
            // under SourceUsageResultJson before the unused sources are checked.
            request.Parameters["SourceUsageResultJson"] = System.Text.Json.JsonSerializer.Serialize(results);
            var unused = planner.FindUnusedRequiredSources(plan, results);
            if (unused.Count == 0)
            {
                return "";
            }

            SourceUsageWarningText = "Required source usage could not be verified for: "
                + string.Join(", ", unused)
                + ". Review the generated tasks or regenerate.";
            return SourceUsageWarningText;
        }
        catch (System.Text.Json.JsonException)
        {
            SourceUsageWarningText = "Source usage metadata could not be validated. Review source grounding before use.";
            return SourceUsageWarningText;
        }
    }
}
