/*
 * Implements the shell's menu commands by looking at which page the content frame is showing and
 * handing each command to that page's view model, the navigation service or the context manager.
 * Preview, export and print commands test page types in a fixed order and end in an info dialog
 * when no page matches. Print falls back to preview, which can itself end in that dialog. Adding a
 * website or Wikipedia page first makes sure a classroom, sequence and lesson are all active,
 * prompting for them if needed, and only then asks for an address and imports it. Further helpers
 * map targets to placements and resource types, show the shared orange-styled dialogs, and run
 * clipboard edits on the focused text box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;
using Windows.System;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage
{
    /// <summary>
    /// Checks page types in order and runs only the first match. An evaluation page counts only
    /// while it can output reviewed feedback; otherwise control falls through to the "no preview"
    /// dialog, the same as for any unlisted page.
    /// </summary>
    private async Task PowerPreviewAsync()
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.PreviewPackageAsync();
            return;
        }

        if (ContentFrame.Content is WorksheetStudioPage worksheetStudio)
        {
            // Worksheet preview is a navigation rather than an awaited view-model call, so this
            // branch completes as soon as the preview page is opened.
            OpenWorksheetPreview(worksheetStudio.ViewModel.CreatePreviewNavigationParameter());
            return;
        }

        if (ContentFrame.Content is LessonStudioPage lessonStudio)
        {
            await lessonStudio.ViewModel.PreviewLessonPlanAsync();
            return;
        }

        if (ContentFrame.Content is EvaluationStudioPage evaluation && evaluation.ViewModel.CanOutputReviewedFeedback)
        {
            await evaluation.ViewModel.PreviewReviewedFeedbackAsync();
            return;
        }

        await ShowInfoDialogAsync("Preview", "No preview is available for the current page.");
    }

    private void PowerClearSelection_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Clearing the selection also replaces the status text, so the panel confirms the action
        // instead of keeping an older message.
        ContextManager.SelectedItem = null;
        ContextManager.StatusText = "Context selection cleared.";
    }

    /// <summary>
    /// Only two page types take part here. The material wizard uses its student-version export as
    /// its current document, and every other page, including worksheet and evaluation pages, gets
    /// the info dialog.
    /// </summary>
    private async void PowerExportCurrentDocumentDocx_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.ExportStudentVersionDocxAsync();
            return;
        }

        if (ContentFrame.Content is LessonStudioPage lessonStudio)
        {
            await lessonStudio.ViewModel.ExportLessonPlanDocxAsync();
            return;
        }

        await ShowInfoDialogAsync("Export Current Document as DOCX", "No DOCX export target is available for the current page.");
    }

    /// <summary>
    /// The material wizard and worksheet studio have separate student and teacher exports. Lesson,
    /// evaluation and report pages run the same export from this handler and from the
    /// teacher-version handler below.
    /// </summary>
    private async void PowerExportStudentVersionDocx_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.ExportStudentVersionDocxAsync();
            return;
        }

        if (ContentFrame.Content is WorksheetStudioPage worksheetStudio)
        {
            await worksheetStudio.ViewModel.ExportStudentVersionDocxAsync();
            return;
        }

        if (ContentFrame.Content is LessonStudioPage lessonStudio)
        {
            await lessonStudio.ViewModel.ExportLessonPlanDocxAsync();
            return;
        }

        if (ContentFrame.Content is EvaluationStudioPage evaluation && evaluation.ViewModel.CanOutputReviewedFeedback)
        {
            await evaluation.ViewModel.ExportReviewedFeedbackDocxAsync();
            return;
        }

        // Report review exports only the reports currently selected on that page, not every
        // student's report.
        if (ContentFrame.Content is ReportReviewPage reportReview)
        {
            await reportReview.ViewModel.ExportSelectedStudentReportsDocxAsync();
            return;
        }

        await ShowInfoDialogAsync("Export Student Version", "No student-version export is available for the current page.");
    }

    /// <summary>
    /// Mirrors the student-version handler branch for branch, so a page added to one usually needs
    /// the same branch in the other.
    /// </summary>
    private async void PowerExportTeacherVersionDocx_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.ExportTeacherVersionDocxAsync();
            return;
        }

        if (ContentFrame.Content is WorksheetStudioPage worksheetStudio)
        {
            await worksheetStudio.ViewModel.ExportTeacherVersionDocxAsync();
            return;
        }

        if (ContentFrame.Content is LessonStudioPage lessonStudio)
        {
            await lessonStudio.ViewModel.ExportLessonPlanDocxAsync();
            return;
        }

        if (ContentFrame.Content is EvaluationStudioPage evaluation && evaluation.ViewModel.CanOutputReviewedFeedback)
        {
            await evaluation.ViewModel.ExportReviewedFeedbackDocxAsync();
            return;
        }

        if (ContentFrame.Content is ReportReviewPage reportReview)
        {
            await reportReview.ViewModel.ExportSelectedStudentReportsDocxAsync();
            return;
        }

        await ShowInfoDialogAsync("Export Teacher Version", "No teacher-version export is available for the current page.");
    }

    private async void PowerPrintStudentVersion_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.PrintStudentVersionAsync();
            return;
        }

        if (ContentFrame.Content is WorksheetStudioPage worksheetStudio)
        {
            await worksheetStudio.ViewModel.PrintStudentVersionAsync();
            return;
        }

        if (ContentFrame.Content is ReportReviewPage reportReview)
        {
            await reportReview.ViewModel.PrintSelectedStudentReportsAsync();
            return;
        }

        // Pages without a print path fall back to preview, so a lesson page shows its lesson-plan
        // preview and an unsupported page ends at the preview's "no preview" dialog instead of a
        // print-specific message.
        await PowerPreviewAsync();
    }

    private async void PowerPrintTeacherVersion_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialWizard)
        {
            await materialWizard.ViewModel.PrintTeacherVersionAsync();
            return;
        }

        if (ContentFrame.Content is WorksheetStudioPage worksheetStudio)
        {
            await worksheetStudio.ViewModel.PrintTeacherVersionAsync();
            return;
        }

        if (ContentFrame.Content is ReportReviewPage reportReview)
        {
            await reportReview.ViewModel.PrintSelectedStudentReportsAsync();
            return;
        }

        // Same fallback as student printing: report review prints the same selected reports for
        // both versions, and other pages go to preview.
        await PowerPreviewAsync();
    }

    private async void PowerExportReviewedFeedbackDocx_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Uses the same availability test as preview and export, so this command works only on an
        // evaluation page that can currently output reviewed feedback.
        if (ContentFrame.Content is EvaluationStudioPage evaluation && evaluation.ViewModel.CanOutputReviewedFeedback)
        {
            await evaluation.ViewModel.ExportReviewedFeedbackDocxAsync();
            return;
        }

        await ShowInfoDialogAsync("Export Reviewed Feedback as DOCX", "Reviewed feedback is not available for export.");
    }

    private async void PowerHelpForCurrentPage_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The message is built from the current section title, so its first word changes with
        // navigation while the rest of the text stays fixed.
        var message = ViewModel.CurrentSectionTitle + " uses the existing page controls, the main menu, and the header controls for common actions.";
        await ShowInfoDialogAsync("Help for Current Page", message);
    }

    private void NewMaterialMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The material wizard opens with the "worksheet-builder" key passed in; how the wizard
        // reads that key is decided on the navigation side.
        NavigationService.NavigateToMaterialWizard("worksheet-builder");
    }

    private void NewWorksheetMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToNewWorksheet();
    }

    private void NewLessonPlanMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToNewLesson();
    }

    private void NewSequenceMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToNewSequence();
    }

    private void NewStudentWorkReviewMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Both new-evaluation commands open the same evaluation page; only the initial mode string
        // tells them apart, and the student-work import command below passes the same mode.
        NavigationService.NavigateToNewEvaluation(initialEvaluationMode: "StudentWorkReview");
    }

    private void NewTeachingMaterialReviewMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToNewEvaluation(initialEvaluationMode: "TeachingMaterialReview");
    }

    private void ReviewCurrentWorksheetMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With no active worksheet, an empty id is passed rather than null, so the review page
        // receives a string in every case.
        NavigationService.NavigateToTeachingMaterialReviewForWorksheet(ActiveTeachingContextService.ActiveWorksheetId ?? "");
    }

    private void ReviewCurrentLessonPlanMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToTeachingMaterialReviewForLesson(ActiveTeachingContextService.ActiveLessonId ?? "");
    }

    private void ReviewSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Without a selected item there is nothing to review, so the status text asks for a
        // selection and no navigation happens.
        if (ContextManager.SelectedItem is null)
        {
            ContextManager.StatusText = "Select a Context item to review.";
            return;
        }

        NavigationService.NavigateToTeachingMaterialReviewForContextItem(ContextManager.SelectedItem.Id);
    }

    private void RecentContextsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The "recent" commands open the matching section pages; recent contexts open the home
        // page.
        NavigationService.NavigateTo("home");
    }

    private void RecentMaterialsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("material");
    }

    private void RecentWorksheetsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("worksheet");
    }

    private void RecentEvaluationsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("evaluation");
    }

    private async void AddFileToContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Adds to the context manager's default target through the file picker, not to the section
        // tied to the current page.
        await AddFileToDefaultContextAsync();
    }

    private async void AddWebsiteToContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The target is read before any dialog opens and is reused for the import, so the item
        // goes to the target that was the default when the command started.
        var target = ContextManager.GetDefaultAddTarget();
        // All three ids (classroom, sequence and lesson) must be present. If any one is missing,
        // the user is asked to pick a full context before an address is requested.
        if (!TryGetActiveContextIds(out var classroomId, out var sequenceId, out var lessonId))
        {
            var selection = await ContextSelectionDialog.PromptAsync(
                XamlRoot,
                ViewModel.ClassroomService,
                ViewModel.SequencePlanService,
                ViewModel.LessonPlanService,
                target);
            // A null selection means the dialog was dismissed, so the command stops with a status
            // message instead of importing without a context.
            if (selection is null)
            {
                ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
                return;
            }

            SetActiveContextFromCatalogSelection(selection);
        }

        // The check runs again because the applied selection may still leave an id blank;
        // importing only goes ahead once the active context service reports all three ids.
        if (!TryGetActiveContextIds(out _, out _, out _))
        {
            ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
            return;
        }

        var url = await WebContextInputDialog.PromptAsync(XamlRoot);
        // A blank or whitespace-only address is treated as "nothing entered" and leads to the
        // instruction notice instead of an import attempt.
        if (!string.IsNullOrWhiteSpace(url))
        {
            await ImportWebContextAsync(url, target);
            return;
        }

        await ShowInfoDialogAsync(AppLocalizationService.Current.GetString("Shell.AddWebsiteToContext"), AppLocalizationService.Current.GetString("Power.InstructionOnlyNotice"));
    }

    /// <summary>
    /// Follows the same context, prompt and import steps as the website command. The only
    /// differences are that the address dialog is limited to Wikipedia and the notice has a
    /// different title.
    /// </summary>
    private async void AddWikipediaToContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var target = ContextManager.GetDefaultAddTarget();
        if (!TryGetActiveContextIds(out var classroomId, out var sequenceId, out var lessonId))
        {
            var selection = await ContextSelectionDialog.PromptAsync(
                XamlRoot,
                ViewModel.ClassroomService,
                ViewModel.SequencePlanService,
                ViewModel.LessonPlanService,
                target);
            if (selection is null)
            {
                ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
                return;
            }

            SetActiveContextFromCatalogSelection(selection);
        }

        if (!TryGetActiveContextIds(out _, out _, out _))
        {
            ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
            return;
        }

        var url = await WebContextInputDialog.PromptAsync(XamlRoot, wikipediaOnly: true);
        if (!string.IsNullOrWhiteSpace(url))
        {
            await ImportWebContextAsync(url, target);
            return;
        }

        await ShowInfoDialogAsync(AppLocalizationService.Current.GetString("Shell.AddWikipediaToContext"), AppLocalizationService.Current.GetString("Power.InstructionOnlyNotice"));
    }

    /// <summary>
    /// Loads the page at the address and adds it as a locally saved source to the target; a page
    /// that cannot be loaded only reports why.
    /// </summary>
    private async Task ImportWebContextAsync(string url, ContextAddTarget target)
    {
        // The import workflow is resolved from the app's service provider on each call;
        // GetRequiredService throws if it is not registered.
        var result = await App.Services.GetRequiredService<IWebSourceImportWorkflow>().LoadPreviewAsync(url);
        // A result that reports success but carries no resource is handled like a failure, and its
        // message goes to the status text.
        if (!result.Succeeded || result.Resource is null)
        {
            ContextManager.StatusText = result.Message;
            return;
        }

        ContextManager.AddImportedResourceToTarget(result.Resource, target);
    }

    private async Task AddFileToDefaultContextAsync()
    {
        // The target is fixed before the picker opens, and the picked items go to that same
        // target. Whether an empty pick adds anything depends on the context manager.
        var target = ContextManager.GetDefaultAddTarget();
        var items = await FileIntakeService.PickFilesForContextAsync(target);
        ContextManager.AddContextItemsToTarget(items, target);
    }

    private async Task AddFileToActiveContextSectionAsync()
    {
        // Unlike the default-target path, the target here follows the page being shown. For
        // example, a worksheet page gives the "worksheets" section's target.
        var target = ContextManager.GetAddTargetForSection(GetOpenTargetSectionKey());

        // Only file paths are picked here; turning them into items and placing them is left to
        // ImportExternalFilesAsync with the resolved target.
        var filePaths = await FileIntakeService.PickFilePathsAsync();
        await ImportExternalFilesAsync(filePaths, target);
    }

    private string GetOpenTargetSectionKey()
    {
        // Maps the current navigation tag to a context section key. "material" and "worksheet"
        // become the plural keys "materials" and "worksheets", and any other tag, such as "home"
        // or "settings", falls back to "workspace".
        return _currentNavigationTag switch
        {
            "classroom" => "classroom",
            "sequence" => "sequence",
            "lesson" => "lesson",
            "material" => "materials",
            "worksheet" => "worksheets",
            "evaluation" => "evaluation",
            _ => "workspace"
        };
    }

    private bool TryGetActiveContextIds(out string classroomId, out string sequenceId, out string lessonId)
    {
        // Null ids are turned into empty strings, so callers always get non-null out values even
        // when the method returns false.
        classroomId = ActiveTeachingContextService.ActiveClassroomId ?? string.Empty;
        sequenceId = ActiveTeachingContextService.ActiveSequenceId ?? string.Empty;
        lessonId = ActiveTeachingContextService.ActiveLessonId ?? string.Empty;
        // Returns true only when classroom, sequence and lesson ids are all non-blank; a
        // whitespace-only id counts as missing.
        return !string.IsNullOrWhiteSpace(classroomId)
            && !string.IsNullOrWhiteSpace(sequenceId)
            && !string.IsNullOrWhiteSpace(lessonId);
    }

    /// <summary>
    /// Passes the picked ids to the active context service unchanged, which is why callers check
    /// the active ids again afterwards.
    /// </summary>
    private void SetActiveContextFromCatalogSelection(ContextCatalogSelection selection)
        => ActiveTeachingContextService.SetActiveContext(selection.ClassroomId, selection.SequenceId, selection.LessonId);

    /// <summary>
    /// Copies the active ids as they are, including nulls, so a request can carry a missing
    /// classroom, sequence or lesson id.
    /// </summary>
    private void ApplyActiveContextIds(ImportedResourceRequest request)
    {
        request.ClassroomId = ActiveTeachingContextService.ActiveClassroomId;
        request.SequenceId = ActiveTeachingContextService.ActiveSequenceId;
        request.LessonId = ActiveTeachingContextService.ActiveLessonId;
    }

    /// <summary>
    /// Returns a status message when a placement had to be changed and null when it was kept. The
    /// request's Placement is changed in place, so callers should read it again after this call.
    /// </summary>
    private string? ApplyUnavailablePlacementFallback(ImportedResourceRequest request)
    {
        // A placement names only one scope, so at most one of these checks can match. Materials,
        // Evaluation and Workspace placements never fall back here.
        if (request.Placement == ImportedResourcePlacement.Classroom && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Classroom was available.";
        }

        if (request.Placement == ImportedResourcePlacement.Sequence && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Sequence was available.";
        }

        if (request.Placement == ImportedResourcePlacement.Lesson && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Lesson was available.";
        }

        return null;
    }

    private ContextAddTarget ResolveTargetForPlacement(ImportedResourcePlacement placement, ContextAddTarget fallback)
    {
        // Each known placement gets a fresh target from the context manager. The fallback argument
        // is used only for enum values not listed below.
        return placement switch
        {
            ImportedResourcePlacement.Workspace => ContextManager.GetDefaultAddTarget(),
            ImportedResourcePlacement.Classroom => ContextManager.GetAddTargetForSection("classroom"),
            ImportedResourcePlacement.Sequence => ContextManager.GetAddTargetForSection("sequence"),
            ImportedResourcePlacement.Lesson => ContextManager.GetAddTargetForSection("lesson"),
            ImportedResourcePlacement.Materials => ContextManager.GetAddTargetForSection("materials"),
            ImportedResourcePlacement.Evaluation => ContextManager.GetAddTargetForSection("evaluation"),
            _ => fallback
        };
    }

    /// <summary>
    /// Maps a target's scope kind to the matching placement; any scope kind not listed, including a
    /// workspace scope, becomes Workspace.
    /// </summary>
    private static ImportedResourcePlacement GetDefaultPlacement(ContextAddTarget target)
    {
        return target.ScopeKind switch
        {
            ContextScopeKind.Classroom => ImportedResourcePlacement.Classroom,
            ContextScopeKind.Sequence => ImportedResourcePlacement.Sequence,
            ContextScopeKind.Lesson => ImportedResourcePlacement.Lesson,
            ContextScopeKind.Material => ImportedResourcePlacement.Materials,
            ContextScopeKind.Evaluation => ImportedResourcePlacement.Evaluation,
            _ => ImportedResourcePlacement.Workspace
        };
    }

    private static ImportedResourceType GetDefaultResourceType(ContextAddTarget target)
    {
        // Key, display name and rubric key are joined with spaces into one search text; a null
        // part interpolates as empty, so it cannot cause an exception.
        var text = $"{target.Key} {target.DisplayName} {target.RubricKey}";
        // The checks run in a fixed order and the first match wins. A target named "Student work
        // rubric" becomes StudentWork, and "Assessment standards" becomes AssessmentStandard
        // because "standard" is tested before "assessment".
        if (text.Contains("student work", StringComparison.OrdinalIgnoreCase)
            || text.Contains("student-work", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.StudentWork;
        }

        if (text.Contains("rubric", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Rubric;
        }

        if (text.Contains("standard", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.AssessmentStandard;
        }

        if (text.Contains("solution", StringComparison.OrdinalIgnoreCase)
            || text.Contains("expectation", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.SolutionOrExpectation;
        }

        // Reached only when nothing above matched, so a name such as "Assessment rubric" has
        // already become Rubric before this check.
        if (text.Contains("assessment", StringComparison.OrdinalIgnoreCase)
            || text.Contains("assignment", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.AssessmentTemplate;
        }

        if (text.Contains("curriculum", StringComparison.OrdinalIgnoreCase)
            || text.Contains("curricula", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Curriculum;
        }

        if (text.Contains("activity", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.Activity;
        }

        if (text.Contains("background", StringComparison.OrdinalIgnoreCase)
            || text.Contains("general notes", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedResourceType.BackgroundInformation;
        }

        // Text with none of the keywords, such as an empty target, is typed as a general Source.
        return ImportedResourceType.Source;
    }

    private void AddNoteToContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Notes go to the default add target, not to the section tied to the current page.
        OpenTeacherNoteWindow(ContextManager.GetDefaultAddTarget());
    }

    private void ImportTeachingMaterialMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("material");
    }

    private void ImportStudentWorkMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateToNewEvaluation(initialEvaluationMode: "StudentWorkReview");
    }

    private void ExitMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Exits the application immediately, with no confirmation or save prompt in this handler.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    private void PreferencesMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("settings");
    }

    private void ViewHomeMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The section "view" commands pass false as a second argument, except the materials view
        // below, which uses the one-argument form like the "recent" commands.
        NavigationService.NavigateTo("home", false);
    }

    private void ViewClassroomsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("classroom", false);
    }

    private void ViewSequencesMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("sequence", false);
    }

    private void ViewLessonsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("lesson", false);
    }

    private void ViewMaterialsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("material");
    }

    private void ViewWorksheetsMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("worksheet", false);
    }

    private void ViewEvaluationMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigationService.NavigateTo("evaluation", false);
    }

    private void ToggleContextManagerMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.ToggleOpen();
    }

    private void SelectClassroomContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Each context flyout is anchored to the shell root, so it opens against the whole shell
        // rather than next to the menu item.
        ClassroomContextFlyout.ShowAt(ShellRoot);
    }

    private void SelectSequenceContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SequenceContextFlyout.ShowAt(ShellRoot);
    }

    private void SelectLessonContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        LessonContextFlyout.ShowAt(ShellRoot);
    }

    private async void OpenSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The selected-item commands below act on the context manager's current selection; any
        // guard against having no selection lives there, except for delete, which checks first.
        await ContextManager.OpenSelectedItemAsync();
    }

    private void IncludeSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.IncludeSelectedItem();
    }

    private void IgnoreSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.IgnoreSelectedItem();
    }

    private async void PauseResumeSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ContextManager.TogglePauseOrResumeSelectedItemAsync();
    }

    private void EjectSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.EjectSelectedItem();
    }

    private async void DeleteSelectedContextItemMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The delete runs only after the dialog returns a confirmed result; having no selection
        // also yields false, so nothing is deleted.
        if (await ConfirmDeleteSelectedContextItemAsync())
        {
            ContextManager.DeleteSelectedItem();
        }
    }

    private void ReloadContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.ReloadForActiveContext();
    }

    private void ClearWorkspaceContextMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ContextManager.ClearContext();
    }

    private async void AiReadinessMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Shows the five AI status texts from the view model, one per line, exactly as the view
        // model currently holds them.
        await ShowInfoDialogAsync("AI readiness", $"{ViewModel.AiProviderText}\n{ViewModel.AiModeText}\n{ViewModel.AiEndpointText}\n{ViewModel.AiModelText}\n{ViewModel.AiLastStatusText}");
    }

    private async void StudentDataAiRulesMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Student Data AI Rules", "Student feedback requires Privacy Pass. No grade or score is generated.");
    }

    private async void GettingStartedHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Getting Started", "Use Work to start common teaching tasks, Context to manage supporting materials, and AI to open existing eldeNor workflows.");
    }

    private async void DemoScenarioHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Demo Scenario", "Start from Home, set an active classroom/sequence/lesson, add context, then create material, worksheets, lesson plans, or review work.");
    }

    private async void ContextManagerHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Context Manager Help", "Context items can be added, opened, included, ignored, paused, ejected, or explicitly deleted. Explicit attachments, including Workspace items, are saved.");
    }

    private async void PrivacyPassHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Privacy Pass Help", "Privacy Pass filters student work before AI feedback. Student work feedback requires Privacy Pass in the current build.");
    }

    private async void EldeNorSetupHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("EldeNor Setup", "NorraVio uses LM Studio through the Local HTTP API. Open AI Settings to configure the local endpoint and model.");
    }

    private async void KeyboardShortcutsHelpMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Keyboard Shortcuts", "No new global keyboard shortcuts were added in this menu pass.");
    }

    private async void AboutMenu_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // If the assembly has no version, "development build" is shown instead.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "development build";
        await ShowInfoDialogAsync("About NorraVio", $"NorraVio\nVersion {version}\nLocal-first teacher workspace.");
    }

    private async Task<bool> ConfirmDeleteSelectedContextItemAsync()
    {
        // With nothing selected, no dialog is shown and false is returned, so the caller deletes
        // nothing.
        if (ContextManager.SelectedItem is not { } item)
        {
            return false;
        }

        // Close is the default button, so pressing Enter cancels instead of deleting; only the
        // primary "Delete" button confirms.
        var dialog = new ContentDialog
        {
            Title = "Delete context item?",
            Content = $"This will delete \"{ContextDisplayHelpers.CleanDisplayText(item.DisplayName)}\" from the current Workspace Context and saved context state.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["OrangeContentDialogStyle"],
            XamlRoot = XamlRoot,
            Resources = CreateAppForegroundResources()
        };

        // Every result other than Primary, including closing the dialog without a button, counts
        // as not confirmed.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Dialog text in the app's ink colour instead of the theme's, so it reads on the orange-framed dialogs.
    /// </summary>
    private static Microsoft.UI.Xaml.ResourceDictionary CreateAppForegroundResources()
    {
        // A new dictionary is built for each dialog, and the same brush is set under both keys so
        // the dialog foreground and primary text fill match.
        var foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AppTextBrush"];
        return new Microsoft.UI.Xaml.ResourceDictionary
        {
            ["ContentDialogForeground"] = foreground,
            ["TextFillColorPrimaryBrush"] = foreground
        };
    }

    private async Task ShowInfoDialogAsync(string title, string message)
    {
        // Uses the same orange style and foreground resources as the delete confirmation, so both
        // dialog kinds look alike.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "Close",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["OrangeContentDialogStyle"],
            XamlRoot = XamlRoot,
            Resources = CreateAppForegroundResources()
        };

        // Awaiting until the dialog closes lets callers such as the preview fallback finish only
        // after the user dismisses the message.
        await dialog.ShowAsync();
    }

    private bool TryCopyFocusedText()
    {
        // Only a focused TextBox with a non-empty selection is handled; false tells the caller
        // nothing was copied here. Copying is allowed even from a read-only box.
        if (FocusManager.GetFocusedElement(XamlRoot) is not TextBox textBox || string.IsNullOrEmpty(textBox.SelectedText))
        {
            return false;
        }

        textBox.CopySelectionToClipboard();
        return true;
    }

    private bool TryCutFocusedText()
    {
        // Cutting changes the text, so a read-only box is refused as well as an empty selection.
        if (FocusManager.GetFocusedElement(XamlRoot) is not TextBox textBox || textBox.IsReadOnly || string.IsNullOrEmpty(textBox.SelectedText))
        {
            return false;
        }

        textBox.CutSelectionToClipboard();
        return true;
    }

    private bool TryPasteFocusedText()
    {
        // Paste needs an editable box but no selection; with no selection, the clipboard text goes
        // in at the caret.
        if (FocusManager.GetFocusedElement(XamlRoot) is not TextBox textBox || textBox.IsReadOnly)
        {
            return false;
        }

        textBox.PasteFromClipboard();
        return true;
    }

    private bool TryDeleteFocusedText()
    {
        // Delete follows the same rules as cut but removes the text without touching the
        // clipboard.
        if (FocusManager.GetFocusedElement(XamlRoot) is not TextBox textBox || textBox.IsReadOnly || string.IsNullOrEmpty(textBox.SelectedText))
        {
            return false;
        }

        var start = textBox.SelectionStart;
        // The selection is removed by rebuilding Text. For example, "abcdef" with SelectionStart 2
        // and SelectionLength 3 becomes "abf".
        textBox.Text = textBox.Text.Remove(start, textBox.SelectionLength);
        // The caret is set back after Text is replaced so it sits where the removed span began, at
        // index 2 in the example above.
        textBox.SelectionStart = start;
        return true;
    }

}
