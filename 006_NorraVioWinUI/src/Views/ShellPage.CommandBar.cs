/*
 * Fits the shell's top command bar and header to the available width, and sends the shell's
 * command buttons (new, generate with AI, save, clipboard, delete, context pickers) to whichever
 * page ContentFrame is showing. The width code picks one overflow mode and uses it for button
 * visibility, the view model's context label variant and the context button widths. The header
 * layout uses breakpoints of its own. Command handlers first match the concrete page type in
 * ContentFrame.Content and fall back on _currentNavigationTag, which the layout code also reads.
 * Clipboard and delete commands try the focused text control before any page-level action, and
 * cases nobody handles end in an info dialog.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Resets the title, the command groups, the buttons and the context widths from the given
    /// width and the current navigation tag, so it can be run again whenever either of them
    /// changes.
    /// </summary>
    private void UpdateShellCommandBarOverflow(double width)
    {
        // The arms are checked top to bottom and the first match wins. For example, 1000 is Short
        // as long as ContextPanelDockThreshold is above it, and anything under 900 is Minimal.
        var overflowMode = width switch
        {
            >= ContextPanelDockThreshold => ShellCommandBarOverflowMode.Full,
            >= 1080 => ShellCommandBarOverflowMode.Compact,
            >= 900 => ShellCommandBarOverflowMode.Short,
            _ => ShellCommandBarOverflowMode.Minimal,
        };
        // Only Full mode shows the separate Save, Export, Cut, Copy and Paste buttons. Every other
        // mode collapses them while MoreCommandButton stays visible.
        var showFullLabels = overflowMode == ShellCommandBarOverflowMode.Full;
        // The match ignores case, so "Home" counts too, and a null tag counts as not home. The tag
        // switches in the handlers below compare with case.
        var homePage = string.Equals(_currentNavigationTag, "home", StringComparison.OrdinalIgnoreCase);

        // A NaN width lets the title block size itself to its content again, which clears any
        // fixed width set on it before.
        ShellTitleBlock.Width = double.NaN;
        ShellTitleBlock.Visibility = Visibility.Visible;
        ShellSubtitleText.Visibility = Visibility.Visible;

        // On the home page the document group, the edit group and the command host collapse, while
        // the AI group stays visible in every case.
        ShellDocumentCommandGroup.Visibility = homePage ? Visibility.Collapsed : Visibility.Visible;
        ShellAiCommandGroup.Visibility = Visibility.Visible;
        ShellEditCommandGroup.Visibility = homePage ? Visibility.Collapsed : Visibility.Visible;
        ShellCommandHost.Visibility = homePage ? Visibility.Collapsed : Visibility.Visible;

        // Each of these five buttons needs both a non-home page and Full mode. For example, a
        // lesson page at Compact width hides all five.
        SaveCommandButton.Visibility = !homePage && showFullLabels ? Visibility.Visible : Visibility.Collapsed;
        ExportCommandButton.Visibility = !homePage && showFullLabels ? Visibility.Visible : Visibility.Collapsed;
        CutCommandButton.Visibility = !homePage && showFullLabels ? Visibility.Visible : Visibility.Collapsed;
        CopyCommandButton.Visibility = !homePage && showFullLabels ? Visibility.Visible : Visibility.Collapsed;
        PasteCommandButton.Visibility = !homePage && showFullLabels ? Visibility.Visible : Visibility.Collapsed;
        MoreCommandButton.Visibility = Visibility.Visible;

        UpdateGenerateControl();
        // Minimal mode drops the context group icon, the lesson context button and the separator
        // in front of it, which leaves the classroom and sequence buttons.
        ContextGroupIcon.Visibility = overflowMode == ShellCommandBarOverflowMode.Minimal ? Visibility.Collapsed : Visibility.Visible;
        LessonContextButton.Visibility = overflowMode == ShellCommandBarOverflowMode.Minimal ? Visibility.Collapsed : Visibility.Visible;
        ClassroomSequenceSeparator.Visibility = Visibility.Visible;
        SequenceLessonSeparator.Visibility = overflowMode == ShellCommandBarOverflowMode.Minimal
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Compact has no label variant of its own and falls through to "full". Only Short and
        // Minimal ask the view model for shorter labels.
        ViewModel.SetContextManagerLabelVariant(overflowMode switch
        {
            ShellCommandBarOverflowMode.Short => "short",
            ShellCommandBarOverflowMode.Minimal => "minimal",
            _ => "full",
        });
        // The quick picker is sized from ShellTopBar.ActualWidth, not from the width argument, so
        // it follows the bar's last measured size.
        ApplyContextOverflowWidths(overflowMode);
        ApplyQuickContextPickerWidth(ShellTopBar.ActualWidth);
    }

    /// <summary>
    /// Rearranges the header grid. Below 650 the actions move to a second row that spans all three
    /// columns. Below 1100 the context stack moves to the second row. Below 430 the magic buttons
    /// stack vertically.
    /// </summary>
    private void UpdateMagicHeaderLayout(double width)
    {
        var narrow = width < 650;
        var compact = width < 1100;

        // Example: at 800 the actions stay in row 0, column 2 with a span of 1. The context stack
        // drops to row 1, column 0, 300 wide, and the context host's column spacing becomes 6.
        Grid.SetRow(HeaderActions, narrow ? 1 : 0);
        Grid.SetColumn(HeaderActions, narrow ? 0 : 2);
        Grid.SetColumnSpan(HeaderActions, narrow ? 3 : 1);

        Grid.SetRow(ContextStack, compact ? 1 : 0);
        Grid.SetColumn(ContextStack, compact ? 0 : 1);
        ContextStack.HorizontalAlignment = HorizontalAlignment.Right;
        ContextStack.Width = compact ? 300 : ContextPanelDockedWidth;
        MagicButtons.Orientation = width < 430 ? Orientation.Vertical : Orientation.Horizontal;

        ShellContextHost.ColumnSpacing = compact ? 6 : 12;
        UpdateGenerateControl();
    }

    /// <summary>
    /// The split button's main part runs the same handler as the Generate with AI command, with a
    /// fresh RoutedEventArgs. So it also stops generation while any source is busy.
    /// </summary>
    private void MagicGenerate_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        PowerGenerateWithAi_Click(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Styles the split button's surface once it has loaded. The sender must be a SplitButton, or
    /// the cast throws.
    /// </summary>
    private void MagicGenerate_Loaded(object sender, RoutedEventArgs args)
    {
        MagicControlVisuals.ApplySplitSurface((SplitButton)sender);
    }

    /// <summary>
    /// Takes 48 off the available width, keeps at least 320, caps the result at 1000, and keeps at
    /// least 720 when the bar is 900 or wider. Examples: 300 gives 320, 800 gives 752, 1200 gives
    /// 1000.
    /// </summary>
    private void ApplyQuickContextPickerWidth(double availableWidth)
    {
        var width = Math.Max(320, availableWidth - 48);
        var flyoutWidth = Math.Min(1000, width);

        if (availableWidth >= 900)
        {
            flyoutWidth = Math.Max(720, flyoutWidth);
        }

        // Width and MaxWidth get the same value, so the panel keeps that exact width.
        QuickContextPickerPanel.Width = flyoutWidth;
        QuickContextPickerPanel.MaxWidth = flyoutWidth;
    }

    /// <summary>
    /// Sets the context bar's width range and each context button's width from the mode. In Full
    /// mode the bar runs from 360 to 720, classroom and sequence get 150 each, and lesson gets 136.
    /// </summary>
    private void ApplyContextOverflowWidths(ShellCommandBarOverflowMode mode)
    {
        var totalWidth = mode switch
        {
            ShellCommandBarOverflowMode.Full => 720,
            ShellCommandBarOverflowMode.Compact => 600,
            ShellCommandBarOverflowMode.Short => 460,
            _ => 360,
        };

        ShellContextBar.MinWidth = mode == ShellCommandBarOverflowMode.Minimal ? 300 : 360;
        ShellContextBar.MaxWidth = totalWidth;
        // Clears the host's own limits, so the host adds none beyond the context bar's MinWidth
        // and MaxWidth.
        ShellContextHost.MinWidth = 0;
        ShellContextHost.MaxWidth = double.PositiveInfinity;

        SetContextButtonWidth(
            ClassroomContextButton,
            ClassroomContextText,
            mode switch
            {
                ShellCommandBarOverflowMode.Full => 150,
                ShellCommandBarOverflowMode.Compact => 128,
                ShellCommandBarOverflowMode.Short => 110,
                _ => 92,
            });

        SetContextButtonWidth(
            SequenceContextButton,
            SequenceContextText,
            mode switch
            {
                ShellCommandBarOverflowMode.Full => 150,
                ShellCommandBarOverflowMode.Compact => 126,
                ShellCommandBarOverflowMode.Short => 92,
                _ => 96,
            });

        // Minimal maps the lesson button to 0, and SetContextButtonWidth skips that value. In that
        // mode UpdateShellCommandBarOverflow collapses the lesson button.
        SetContextButtonWidth(
            LessonContextButton,
            LessonContextText,
            mode switch
            {
                ShellCommandBarOverflowMode.Full => 136,
                ShellCommandBarOverflowMode.Compact => 112,
                ShellCommandBarOverflowMode.Short => 90,
                _ => 0,
            });
    }

    /// <summary>
    /// Gives a button a width range from min(96, width) up to width, and caps its label at width
    /// minus 32, with a floor of 48. For example, 150 gives MinWidth 96, MaxWidth 150 and a label
    /// of 118, while 92 gives MinWidth 92 and a label of 60.
    /// </summary>
    private static void SetContextButtonWidth(Button button, TextBlock label, double width)
    {
        // A zero or negative width leaves the button and label with whatever limits they already
        // had.
        if (width <= 0)
        {
            return;
        }

        button.MinWidth = Math.Min(96, width);
        button.MaxWidth = width;
        label.MaxWidth = Math.Max(48, width - 32);
    }

    /// <summary>
    /// Does no scanning itself. It opens the Context Manager and puts a hint in its status text
    /// that points to Add Scan.
    /// </summary>
    private void PowerScan_Click(object sender, RoutedEventArgs e)
    {
        ContextManager.IsOpen = true;
        ContextManager.StatusText = "Use Add Scan in the Context Manager to import a scanned page.";
    }

    /// <summary>
    /// Items of any other type are ignored. Unlike the lesson handler, this one hides no flyout
    /// after the pick.
    /// </summary>
    private async void ClassroomChoice_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ClassroomSelectionItem classroom)
        {
            await ViewModel.SelectClassroomAsync(classroom);
        }
    }

    private async void SequenceChoice_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SequenceSelectionItem sequence)
        {
            await ViewModel.SelectSequenceAsync(sequence);
        }
    }

    /// <summary>
    /// After the selection finishes, a lesson pick hides QuickContextFlyout. The null-conditional
    /// skips the hide when that field is null.
    /// </summary>
    private async void LessonChoice_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is LessonSelectionItem lesson)
        {
            await ViewModel.SelectLessonAsync(lesson);
            QuickContextFlyout?.Hide();
        }
    }

    /// <summary>
    /// Clearing a context reuses the normal selection call with an item whose IsNoClassroom flag is
    /// set. The flyout is hidden only after the view model has finished.
    /// </summary>
    private async void EjectClassroomContext_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SelectClassroomAsync(new ClassroomSelectionItem { IsNoClassroom = true });
        ClassroomContextFlyout.Hide();
    }

    private async void EjectSequenceContext_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SelectSequenceAsync(new SequenceSelectionItem { IsNoSequence = true });
        SequenceContextFlyout.Hide();
    }

    private async void EjectLessonContext_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SelectLessonAsync(new LessonSelectionItem { IsNoLesson = true });
        LessonContextFlyout.Hide();
    }

    /// <summary>
    /// Hides the flyout before navigating. With an active classroom id, the editor for that id
    /// opens. A null, empty or whitespace id counts as none, and the classroom area opens instead.
    /// </summary>
    private void OpenClassroomContext_Click(object sender, RoutedEventArgs e)
    {
        ClassroomContextFlyout.Hide();
        if (!string.IsNullOrWhiteSpace(ViewModel.ActiveClassroomId))
        {
            NavigationService.NavigateToEditClassroom(ViewModel.ActiveClassroomId);
            return;
        }

        NavigationService.NavigateTo("classroom", true);
    }

    private void NewClassroomContext_Click(object sender, RoutedEventArgs e)
    {
        ClassroomContextFlyout.Hide();
        NavigationService.NavigateToNewClassroom();
    }

    private void OpenSequenceContext_Click(object sender, RoutedEventArgs e)
    {
        SequenceContextFlyout.Hide();
        if (!string.IsNullOrWhiteSpace(ViewModel.ActiveSequenceId))
        {
            NavigationService.NavigateToEditSequence(ViewModel.ActiveSequenceId);
            return;
        }

        NavigationService.NavigateTo("sequence", true);
    }

    /// <summary>
    /// The active classroom id is passed as it is, without the whitespace check the Open handlers
    /// make.
    /// </summary>
    private void NewSequenceContext_Click(object sender, RoutedEventArgs e)
    {
        SequenceContextFlyout.Hide();
        NavigationService.NavigateToNewSequence(ViewModel.ActiveClassroomId);
    }

    private void OpenLessonContext_Click(object sender, RoutedEventArgs e)
    {
        LessonContextFlyout.Hide();
        if (!string.IsNullOrWhiteSpace(ViewModel.ActiveLessonId))
        {
            NavigationService.NavigateToEditLesson(ViewModel.ActiveLessonId);
            return;
        }

        NavigationService.NavigateTo("lesson", true);
    }

    /// <summary>
    /// Passes both active ids as they are, as the named classroomId and sequenceId arguments.
    /// </summary>
    private void NewLessonContext_Click(object sender, RoutedEventArgs e)
    {
        LessonContextFlyout.Hide();
        NavigationService.NavigateToNewLesson(classroomId: ViewModel.ActiveClassroomId, sequenceId: ViewModel.ActiveSequenceId);
    }

    private void OpenAiSettings_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.NavigateTo("settings", true);
    }

    private async void PowerOpenImport_Click(object sender, RoutedEventArgs e)
    {
        await AddFileToActiveContextSectionAsync();
    }

    /// <summary>
    /// Picks the new-item action from the navigation tag with an exact, case-sensitive match. A
    /// null or unknown tag goes to the default arm.
    /// </summary>
    private async void PowerNew_Click(object sender, RoutedEventArgs e)
    {
        switch (_currentNavigationTag)
        {
            case "classroom":
                NavigationService.NavigateToNewClassroom();
                return;
            case "sequence":
                NavigationService.NavigateToNewSequence(ViewModel.ActiveClassroomId);
                return;
            case "lesson":
                NavigationService.NavigateToNewLesson(classroomId: ViewModel.ActiveClassroomId, sequenceId: ViewModel.ActiveSequenceId);
                return;
            case "material":
                NavigationService.NavigateTo("material", true);
                return;
            case "worksheet":
                // If a worksheet studio page is already showing, its view model starts a blank
                // worksheet in place. The handler navigates to a new worksheet only when the frame
                // holds some other content.
                if (((ContentFrame.Content) as WorksheetStudioPage) is { } worksheetPage)
                {
                    await worksheetPage.ViewModel.StartBlankNewWorksheetFromShellAsync();
                    return;
                }

                NavigationService.NavigateToNewWorksheet();
                return;
            case "evaluation":
                // Seven null arguments and the mode "StudentWorkReview". The generate fallback
                // below opens "TeachingMaterialReview" instead.
                NavigationService.NavigateToNewEvaluation(null, null, null, null, null, null, null, "StudentWorkReview");
                return;
            // Areas with no direct new action show NewCommandFlyout at the clicked element. If the
            // sender is not a FrameworkElement, nothing happens.
            default:
                if (sender is FrameworkElement anchor)
                {
                    NewCommandFlyout.ShowAt(anchor);
                }
                return;
        }
    }

    /// <summary>
    /// Decides what Generate with AI does: stop busy generation, run the showing page's own
    /// generation, or open a page that fits the current area.
    /// </summary>
    private async void PowerGenerateWithAi_Click(object sender, RoutedEventArgs e)
    {
        // While any source is generating the button shows Stop, so a click stops every busy
        // source, not just the first one, instead of routing a new generation.
        var busyGenerationControls = _generationControls.Where(control => control.IsBusy()).ToArray();
        // The array fixes the set of busy controls before the first Stop call, so stopping one
        // control cannot change which others get stopped.
        if (busyGenerationControls.Length > 0)
        {
            foreach (var control in busyGenerationControls)
            {
                control.Stop();
            }
            return;
        }

        // currentPage is only a type name passed to the routing log, and "None" stands for an
        // empty frame.
        var currentPage = ContentFrame.Content?.GetType().Name ?? "None";
        // The page type is matched first, so a studio page that is already showing generates in
        // place. The tag is checked only when the content is none of these four types.
        switch (ContentFrame.Content)
        {
            case MaterialWizardPage materialWizardPage:
                LogAiGenerateRouting(_currentNavigationTag, currentPage, "MaterialWizardLocalGeneration");
                await materialWizardPage.ViewModel.GenerateMaterialCommand.ExecuteAsync();
                return;
            case WorksheetStudioPage worksheetPage:
                LogAiGenerateRouting(_currentNavigationTag, currentPage, "WorksheetStudioLocalGeneration");
                await worksheetPage.ViewModel.GenerateWorksheetWithEldeNorAsync();
                return;
            case LessonStudioPage lessonPage:
                LogAiGenerateRouting(_currentNavigationTag, currentPage, "LessonDraftGeneration");
                await lessonPage.ViewModel.GenerateLessonPlanWithEldeNorAsync();
                return;
            case EvaluationStudioPage evaluationPage:
                // The mode is compared exactly and TeachingMaterialReview takes priority. Student
                // feedback runs only when CanGenerateStudentFeedbackDraft is true; otherwise a
                // dialog explains what it needs.
                if (evaluationPage.ViewModel.EvaluationMode == "TeachingMaterialReview")
                {
                    LogAiGenerateRouting(_currentNavigationTag, currentPage, "TeachingMaterialFeedbackGeneration");
                    await evaluationPage.ViewModel.GenerateTeachingMaterialFeedbackWithEldeNorAsync();
                }
                else if (evaluationPage.ViewModel.CanGenerateStudentFeedbackDraft)
                {
                    LogAiGenerateRouting(_currentNavigationTag, currentPage, "StudentFeedbackDraftGeneration");
                    await evaluationPage.ViewModel.GenerateStudentFeedbackDraftWithEldeNorAsync();
                }
                else
                {
                    LogAiGenerateRouting(_currentNavigationTag, currentPage, "StudentFeedbackUnavailableMessage");
                    await ShowInfoDialogAsync("Generate Student Feedback Draft", "Student feedback requires Student Work Review and Privacy Pass.");
                }
                return;
            // In this fallback each known tag opens a new editor instead of generating. For
            // example, the tag "material" opens the material wizard with "worksheet-builder".
            default:
                switch (_currentNavigationTag)
                {
                    case "material":
                        LogAiGenerateRouting(_currentNavigationTag, currentPage, "MaterialWizard");
                        NavigationService.NavigateToMaterialWizard("worksheet-builder");
                        return;
                    case "worksheet":
                        LogAiGenerateRouting(_currentNavigationTag, currentPage, "WorksheetStudio");
                        NavigationService.NavigateToNewWorksheet();
                        return;
                    case "lesson":
                        LogAiGenerateRouting(_currentNavigationTag, currentPage, "LessonStudio");
                        NavigationService.NavigateToNewLesson();
                        return;
                    case "evaluation":
                        LogAiGenerateRouting(_currentNavigationTag, currentPage, "TeachingMaterialReview");
                        NavigationService.NavigateToNewEvaluation(null, null, null, null, null, null, null, "TeachingMaterialReview");
                        return;
                    // Home, a null tag and any other tag get only a dialog, and nothing opens.
                    default:
                        LogAiGenerateRouting(_currentNavigationTag, currentPage, "NeutralGenerateChooserMessage", fallbackUsed: true);
                        await ShowInfoDialogAsync("Generate with AI", "Choose a specific AI generation action from the Generate with AI menu. Nothing was opened automatically because the current page is not a material, worksheet, lesson, or evaluation workflow.");
                        return;
                }
        }
    }

    private static void LogAiGenerateRouting(string currentArea, string currentPage, string routedTo, bool fallbackUsed = false)
    {
    }

    /// <summary>
    /// Runs only on an evaluation page that allows student feedback drafts. Every other case, any
    /// other page included, shows the same message about what is needed.
    /// </summary>
    private async void PowerGenerateStudentFeedbackDraft_Click(object sender, RoutedEventArgs e)
    {
        if (ContentFrame.Content is EvaluationStudioPage evaluationPage && evaluationPage.ViewModel.CanGenerateStudentFeedbackDraft)
        {
            await evaluationPage.ViewModel.GenerateStudentFeedbackDraftWithEldeNorAsync();
            return;
        }

        await ShowInfoDialogAsync("Generate Student Feedback Draft", "Student feedback requires Student Work Review and Privacy Pass.");
    }

    /// <summary>
    /// On a material wizard page that can vary its material, the shell only shows a hint dialog.
    /// Otherwise it navigates to the material area.
    /// </summary>
    private async void PowerVaryMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (ContentFrame.Content is MaterialWizardPage materialPage && materialPage.ViewModel.CanVaryMaterial)
        {
            await ShowInfoDialogAsync("Vary Material", "Use the Material Wizard variation menu for this saved material.");
            return;
        }

        NavigationService.NavigateTo("material", true);
    }

    /// <summary>
    /// Each page type has its own save call. Any page type not listed gets a "Nothing to save"
    /// dialog.
    /// </summary>
    private async void PowerSave_Click(object sender, RoutedEventArgs e)
    {
        switch (ContentFrame.Content)
        {
            case MaterialWizardPage materialPage:
                await materialPage.ViewModel.SaveAsync();
                break;
            case WorksheetStudioPage worksheetPage:
                await worksheetPage.ViewModel.SaveAsync();
                break;
            case LessonStudioPage lessonPage:
                await lessonPage.ViewModel.SaveAsync();
                break;
            case EvaluationStudioPage evaluationPage:
                await evaluationPage.ViewModel.SaveAsync();
                break;
            // The report pages save without awaiting. A failed TrySave shows the view model's
            // ValidationMessage as a warning under Reports, and a successful one shows a success
            // message.
            case CombineFeedbackPage combinePage:
                if (!combinePage.ViewModel.TrySave(out _))
                {
                    App.Services.GetRequiredService<IAppStatusMessageService>().ShowWarning(combinePage.ViewModel.ValidationMessage, sourceArea: "Reports");
                }
                else
                {
                    App.Services.GetRequiredService<IAppStatusMessageService>().ShowSuccess("Combine Feedback saved securely.", sourceArea: "Reports");
                }
                break;
            case NewReportPage newReportPage:
                if (!newReportPage.ViewModel.TrySave(out _))
                {
                    App.Services.GetRequiredService<IAppStatusMessageService>().ShowWarning(newReportPage.ViewModel.ValidationMessage, sourceArea: "Reports");
                }
                else
                {
                    App.Services.GetRequiredService<IAppStatusMessageService>().ShowSuccess("Report setup saved securely.", sourceArea: "Reports");
                }
                break;
            // Save returns no result here, so the success message follows whenever Save returns
            // without throwing.
            case ReportReviewPage reportReviewPage:
                reportReviewPage.ViewModel.Save();
                App.Services.GetRequiredService<IAppStatusMessageService>().ShowSuccess("Report changes saved securely.", sourceArea: "Reports");
                break;
            case ClassroomEditorPage classroomPage:
                await classroomPage.ViewModel.SaveAsync();
                break;
            case SequenceEditorPage sequencePage:
                await sequencePage.ViewModel.SaveAsync();
                break;
            // The theme is applied after the save has completed, using the view model's
            // PreferredTheme.
            case SettingsPage settingsPage:
                await settingsPage.ViewModel.SaveAsync();
                App.ApplyThemePreference(settingsPage.ViewModel.PreferredTheme);
                break;
            default:
                await ShowInfoDialogAsync("Save", "Nothing to save on this page.");
                break;
        }
    }

    /// <summary>
    /// Cut and Paste act only on focused text. Unlike Copy, they have no page-level fallback, just
    /// a dialog.
    /// </summary>
    private async void PowerCut_Click(object sender, RoutedEventArgs e)
    {
        if (TryCutFocusedText())
        {
            return;
        }

        await ShowInfoDialogAsync("Cut", "Select editable text first.");
    }

    /// <summary>
    /// Focused text wins. Otherwise some studios copy a generated output, and worksheet pages have
    /// no case here, so they get the default message.
    /// </summary>
    private async void PowerCopy_Click(object sender, RoutedEventArgs e)
    {
        if (TryCopyFocusedText())
        {
            return;
        }

        switch (ContentFrame.Content)
        {
            case MaterialWizardPage materialPage:
                await materialPage.ViewModel.CopyStudentVersionToClipboardAsync();
                break;
            case LessonStudioPage lessonPage:
                await lessonPage.ViewModel.CopyLessonPlanToClipboardAsync();
                break;
            case EvaluationStudioPage evaluationPage:
                if (evaluationPage.ViewModel.CanCopyReviewedFeedback)
                {
                    await evaluationPage.ViewModel.CopyReviewedFeedbackToClipboardAsync();
                }
                else
                {
                    await ShowInfoDialogAsync("Copy", "Reviewed feedback is not available to copy.");
                }
                break;
            default:
                await ShowInfoDialogAsync("Copy", "Select text or open an output that can be copied.");
                break;
        }
    }

    private async void PowerPaste_Click(object sender, RoutedEventArgs e)
    {
        if (TryPasteFocusedText())
        {
            return;
        }

        await ShowInfoDialogAsync("Paste", "Select a text field first.");
    }

    /// <summary>
    /// Tries focused text first, then the Context Manager's selected item, then a dialog. So a text
    /// selection takes priority over a selected item.
    /// </summary>
    private async void EditDelete_Click(object sender, RoutedEventArgs e)
    {
        if (TryDeleteFocusedText())
        {
            return;
        }

        if (ContextManager.HasSelectedItem)
        {
            ContextManager.EjectSelectedItem();
            return;
        }

        await ShowInfoDialogAsync("Delete", "Select text or a Context Manager item first.");
    }

    private async void EditSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (TrySelectAllFocusedText())
        {
            return;
        }

        await ShowInfoDialogAsync("Select All", "Select a text field first.");
    }

    /// <summary>
    /// Rename and Duplicate change nothing. Each only shows a dialog that points to the item's own
    /// editor or studio.
    /// </summary>
    private async void EditRename_Click(object sender, RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Rename", "Rename is available in the selected item's editor.");
    }

    private async void EditDuplicate_Click(object sender, RoutedEventArgs e)
    {
        await ShowInfoDialogAsync("Duplicate", "Use Open as Copy or Clone in the active studio.");
    }

    /// <summary>
    /// The preview work itself happens in PowerPreviewAsync.
    /// </summary>
    private async void PowerPreview_Click(object sender, RoutedEventArgs e)
    {
        await PowerPreviewAsync();
    }
}
