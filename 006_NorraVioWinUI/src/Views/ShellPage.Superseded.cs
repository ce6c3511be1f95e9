/*
 * Provides dialog and input helpers for the shell page. These cover plain message dialogs, a file
 * picker for .taivault packages and a confirmation flow for importing such a package. They also
 * include prompts that make sure a sequence or class session is active before a dropped file uses
 * that context, plus a helper that turns a drag event into file paths. The quick context form
 * reads the current classroom, sub-theme, topic, sub-topic and section from
 * ActiveTeachingContextService and lets the user edit them or type new names. It writes the
 * answers back through ContextManager registrations before setting them as the current context.
 * The sequence and lesson prompts also change ActiveTeachingContextService, so code that runs
 * afterwards sees the chosen context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using System.ComponentModel;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NorraVio.WinUI.Services.Skills;
using NorraVio.WinUI.Views.Windows;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using LocalInference.ApplicationLayer.Contracts;
using LocalInference.ApplicationLayer;
using LocalInference.AdaptiveRuntime.Core;
using LocalInference.RuntimeSelection.Emlinference;
using LocalInference.ModelManager.Contracts;
using LocalInference.ModelManager.Core;
using LocalInference.ModelManager.Models;
using LocalInference.RuntimeSelection.Windows;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using NorraVio.Application.Storage;
using NorraVio.Application.WorkModels.Sequences;
using NorraVio.Domain.EnumClass;
using NorraVio.Domain.Classes;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models.Contexts;
using NorraVio.WinUI.Models.HelpBot;
using NorraVio.WinUI.Services.LogServices;
using NorraVio.WinUI.Services.Entitlements;
using NorraVio.WinUI.Services.StartupDiagnostics;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Persistence;
using NorraVio.WinUI.Services.Update;
using Windows.Storage.Pickers;
using NorraVio.WinUI.Views.Dialogs;
using NorraVio.WinUI.Services.Dialogs;
using NorraVio.WinUI.Views.Startup;
using Windows.ApplicationModel.DataTransfer;
using System.Runtime.InteropServices.WindowsRuntime;
using UtilityClass;
using NorraVio.WinUI.Models.Ai.Pipelines;
using NorraVio.WinUI.Views.Dialogs.AskTia;
using NorraVio.WinUI.Views.AiTemplateEditor;
using NorraVio.WinUI.Controls.Context;
using NorraVio.WinUI.Models.Ai.Context;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Entitlements;
using NorraVio.WinUI.Models.Imports;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.AiGeneration.Pipelines;
using NorraVio.WinUI.Services.Ai.Context;
using NorraVio.WinUI.Services.Ai.Context.HelpContent;
using NorraVio.WinUI.Services.Ai.Context.TeachingMaterialReading;
using NorraVio.WinUI.Services.Ai.ModelDownloads;
using NorraVio.WinUI.Services.AssessmentPedagogy;
using NorraVio.WinUI.Services.CourseEvaluationCommands;
using NorraVio.WinUI.Services.CourseEvaluationWorkflows;
using NorraVio.WinUI.Services.FeaturePlans;
using NorraVio.WinUI.Services.HelpBot;
using NorraVio.WinUI.Services.Plans;
using NorraVio.WinUI.Utilities;
using NorraVio.WinUI.Models.CourseDesign;
using NorraVio.WinUI.Models.Evaluations;
using NorraVio.WinUI.Models.Sequences;
using NorraVio.WinUI.Models.TimePlanning;
using NorraVio.WinUI.Services.FeatureWorkspaces;
using NorraVio.WinUI.Services.Navigation;
using NorraVio.WinUI.Views.Pages;
using NorraVio.WinUI.Views.Pages.CourseDesign;
using NorraVio.WinUI.Views.Pages.Settings;
using NorraVio.WinUI.Views.Pages.Sequences;
using NorraVio.WinUI.Views.Pages.TimePlanning;
using NorraVio.WinUI.Services.Plans.Sequences;
using Nav = NorraVio.WinUI.Models.Navigation;
using NorraVio.WinUI.ViewModels.CourseDesign;
using NorraVio.WinUI.ViewModels.TimePlanning;
using NorraVio.WinUI.ViewModels.Ai.Sequences;
using NorraVio.WinUI.ViewModels.Ai.Planning;
using NorraVio.WinUI.ViewModels.Ai.Evaluation;
using NorraVio.WinUI.ViewModels.Ai.CaseBasedLesson;
using NorraVio.WinUI.ViewModels.Ai.CoursePlanning;
using NorraVio.WinUI.ViewModels.Ai.Debate;
using NorraVio.WinUI.ViewModels.Ai.LearningSequence;
using NorraVio.WinUI.ViewModels.Ai.ProblemBasedLesson;
using NorraVio.WinUI.ViewModels.Ai.ProjectBasedLesson;
using NorraVio.WinUI.ViewModels.Ai.SimulationActivity;
using NorraVio.WinUI.ViewModels.Ai.Utility;
using Windows.Win32.System.Threading;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Second copies of members the shell page holds elsewhere (student vault import, sequence and
/// lesson drop targets, dropped file paths, message dialog, quick teaching context dialog, vault
/// import confirmation), from the first commit; kept out of the build.
/// </summary>
public sealed partial class ShellPage
{
    /// <summary>
    /// Shows a text message with a single OK button and waits until the dialog closes.
    /// </summary>
    private async Task ShowTeachingDataMessageAsync(string title, string message)
    {
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "OK"
        }.ShowAsync();
    }

    /// <summary>
    /// Lets the user pick one .taivault file, starting in the documents library. Returns its path,
    /// or null when the picker is dismissed or fails.
    /// </summary>
    private async Task<string?> ImportStudentVaultAsync()
    {
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".taivault");
            // Desktop WinUI pickers need an owner window handle. When no current window exists,
            // the picker is used without one.
            if (App.CurrentWindow is not null)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentWindow));
            }

            return (await picker.PickSingleFileAsync())?.Path;
        }
        catch
        {
            await ShowStudentVaultMessageAsync("Student Vault import", "The file picker could not be opened.");
            return null;
        }
    }

    /// <summary>
    /// Returns true when a sequence is already active or the user picks one. Returns false after a
    /// message when no sequences exist, or when the choice dialog is cancelled.
    /// </summary>
    private async Task<bool> EnsureSequenceDropTargetReadyAsync()
    {
        if (!string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
        {
            return true;
        }

        var sequenceChoices = SchedulingUiState.Sequences;
        if (sequenceChoices.Count == 0)
        {
            await ShowContextDropMessageDialogAsync(
                "No teaching sequence available",
                "Students and sequence-specific files need a sequence. Create one in the Teaching calendar before dropping this file into the sequence context.");
            return false;
        }

        // The preselection uses the active id only if it appears among the choices; otherwise it
        // uses the first sequence.
        var selectedSequenceId = sequenceChoices.Any(sequence => string.Equals(sequence.Id, ActiveTeachingContextService.ActiveSequenceId, StringComparison.OrdinalIgnoreCase))
            ? ActiveTeachingContextService.ActiveSequenceId
            : sequenceChoices[0].Id;

        var selector = new ComboBox
        {
            Width = 320,
            ItemsSource = sequenceChoices,
            DisplayMemberPath = nameof(SequenceSelectionOption.Title),
            SelectedValuePath = nameof(SequenceSelectionOption.Id),
            SelectedValue = selectedSequenceId
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Text = "Students and sequence-specific files need a sequence. Choose one here, and Assistant will switch to it for this file."
        });
        panel.Children.Add(selector);

        var dialog = new ContentDialog
        {
            Title = "Choose a sequence",
            Content = panel,
            PrimaryButtonText = "Use sequence",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        // The active sequence changes only when the primary button is pressed with an item
        // selected. Anything else returns false and leaves the context as it was.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || selector.SelectedItem is not SequenceSelectionOption selectedSequence)
        {
            return false;
        }

        ActiveTeachingContextService.SetActiveSequence(selectedSequence.Id, selectedSequence.Title);
        return true;
    }

    /// <summary>
    /// Follows the same flow for class sessions, taking its choices from the active sequence's
    /// lessons. Both message texts use the active sequence title.
    /// </summary>
    private async Task<bool> EnsureLessonDropTargetReadyAsync()
    {
        if (!string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId))
        {
            return true;
        }

        var lessons = ResolveLessonsForActiveSequence();
        if (lessons.Count == 0)
        {
            await ShowContextDropMessageDialogAsync(
                "No class session available",
                $"{ActiveTeachingContextService.ActiveSequenceTitle} needs at least one imported or created class session before this file can use Current class session context.");
            return false;
        }

        // The preselection order is: the active lesson if it is listed, then the first lesson
        // flagged as current, then the first lesson.
        var selectedLessonId = lessons.Any(lesson => string.Equals(lesson.Id, ActiveTeachingContextService.ActiveLessonId, StringComparison.OrdinalIgnoreCase))
            ? ActiveTeachingContextService.ActiveLessonId
            : lessons.FirstOrDefault(lesson => lesson.IsCurrent)?.Id ?? lessons[0].Id;

        var selector = new ComboBox
        {
            Width = 360,
            ItemsSource = lessons,
            DisplayMemberPath = nameof(SequenceLessonOption.Title),
            SelectedValuePath = nameof(SequenceLessonOption.Id),
            SelectedValue = selectedLessonId
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Text = $"{ActiveTeachingContextService.ActiveSequenceTitle} has teaching sessions but no active class session. Choose one here, and Assistant will switch to it for this file."
        });
        panel.Children.Add(selector);

        var dialog = new ContentDialog
        {
            Title = "Choose a current class session",
            Content = panel,
            PrimaryButtonText = "Use session",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary || selector.SelectedItem is not SequenceLessonOption selectedLesson)
        {
            return false;
        }

        // Switching the lesson also asks the service to regenerate its map; the sequence switch
        // above makes no such request.
        ActiveTeachingContextService.SetActiveLesson(selectedLesson.Id, selectedLesson.Title, regenerateFemaMap: true);
        return true;
    }

    /// <summary>
    /// Collects file system paths from a drop event.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetDroppedFilePathsAsync(DragEventArgs e)
    {
        // Without storage items, paths are taken from the dropped text instead. If that yields
        // nothing, an InvalidOperationException is thrown, so callers must catch it.
        if (!e.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var fallback = await TryGetDroppedFilePathsFromTextAsync(e);
            if (fallback.Count > 0)
            {
                return fallback;
            }

            throw new InvalidOperationException("No file paths were provided by the drop event.");
        }

        var items = await e.DataView.GetStorageItemsAsync();
        // Items without a path are dropped. This branch never throws, so a drop whose items all
        // lack paths returns an empty array.
        return items
            .Select(item => item.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "Close",
        };

        // The dialog result is discarded; callers only wait for the dialog to close.
        _ = await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows an editable form for theme, sub-theme, topic and sub-topic, plus a section for course
    /// planning, prefilled from the active context. On Save, each level is matched to an existing
    /// entry or registered as new, linked to its parent, and set as the current context. The
    /// display is then refreshed and, when requested, navigation continues with an activation
    /// request.
    /// </summary>
    internal async System.Threading.Tasks.Task ShowQuickTeachingContextAsync(bool continueAfterActivation)
    {
        // The family is read once, before the lists load. It decides both whether the section row
        // appears and whether the typed section is saved.
        QuickTeachingFamily family = ActiveTeachingContextService.SelectedFamily;
        await ContextManager.EnsureListLoadedAsync();

        Grid form = new()
        {
            RowSpacing = 10,
            ColumnSpacing = 12,
        };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        ComboBox classroom = EditableCombo("Classroom / Theme");
        ComboBox subClassroom = EditableCombo("Sub-theme");
        ComboBox topic = EditableCombo("Unit / Topic");
        ComboBox subTopic = EditableCombo("Chapter / Sub-topic");
        ComboBox section = EditableCombo("Section");

        // Each level takes two grid rows, so the levels start at rows 0, 2 and 4. The section
        // level pairs its combo with an empty border to fill the second column.
        int row = 0;
        AddLevel(form, row, "Theme", classroom, subClassroom);
        AddLevel(form, row += 2, "Unit / Topic", topic, subTopic);
        if (family == QuickTeachingFamily.CoursePlanning)
        {
            AddLevel(form, row += 2, "Section", section, new Border());
        }

        classroom.ItemsSource = ContextManager.AllClassRooms;
        classroom.DisplayMemberPath = "ClassName";
        // The prefill prefers the entry in the loaded list with the same IRI, so the selection is
        // an item of ItemsSource. If no entry matches, the current object itself is selected. With
        // no current classroom, only its stored name is shown as text.
        if (ActiveTeachingContextService.CurrentClassRoom is not null)
            classroom.SelectedItem = ContextManager.AllClassRooms.FirstOrDefault(item => item.IRI == ActiveTeachingContextService.CurrentClassRoom.IRI)
                ?? ActiveTeachingContextService.CurrentClassRoom;
        else classroom.Text = ActiveTeachingContextService.CurrentClassRoomName;
        // Changing the theme refills the sub-theme list from the selected classroom, or else from
        // a classroom whose name equals the trimmed typed text, ignoring case. With no match, the
        // list becomes null.
        classroom.SelectionChanged += (_, _) => subClassroom.ItemsSource = (classroom.SelectedItem as ClassRoom
            ?? ContextManager.AllClassRooms.FirstOrDefault(item => item.ClassName.Equals(classroom.Text?.Trim(), StringComparison.CurrentCultureIgnoreCase)))?.SubClassRooms;
        subClassroom.ItemsSource = ActiveTeachingContextService.CurrentClassRoom?.SubClassRooms;
        subClassroom.DisplayMemberPath = "SubClassName";
        if (ActiveTeachingContextService.CurrentSubClassRoom is not null)
            subClassroom.SelectedItem = ActiveTeachingContextService.CurrentClassRoom?.SubClassRooms.FirstOrDefault(item => item.IRI == ActiveTeachingContextService.CurrentSubClassRoom.IRI)
                ?? ActiveTeachingContextService.CurrentSubClassRoom;
        else subClassroom.Text = ActiveTeachingContextService.CurrentSubClassName;

        topic.ItemsSource = ContextManager.AllSubClassRoomTopics;
        topic.DisplayMemberPath = "Title";
        if (ActiveTeachingContextService.CurrentTopic is not null)
            topic.SelectedItem = ContextManager.AllSubClassRoomTopics.FirstOrDefault(item => item.IRI == ActiveTeachingContextService.CurrentTopic.IRI)
                ?? ActiveTeachingContextService.CurrentTopic;
        else topic.Text = ActiveTeachingContextService.CurrentTopicTitle;
        topic.SelectionChanged += (_, _) => subTopic.ItemsSource = (topic.SelectedItem as SubClassRoomTopic
            ?? ContextManager.AllSubClassRoomTopics.FirstOrDefault(item => item.Title.Equals(topic.Text?.Trim(), StringComparison.CurrentCultureIgnoreCase)))?.SubTopic;
        subTopic.ItemsSource = ActiveTeachingContextService.CurrentTopic?.SubTopic;
        subTopic.DisplayMemberPath = "Title";
        if (ActiveTeachingContextService.CurrentSubTopic is not null)
            subTopic.SelectedItem = ActiveTeachingContextService.CurrentTopic?.SubTopic.FirstOrDefault(item => item.IRI == ActiveTeachingContextService.CurrentSubTopic.IRI)
                ?? ActiveTeachingContextService.CurrentSubTopic;
        else subTopic.Text = ActiveTeachingContextService.CurrentSubTopicTitle;
        // The section combo shows its prefill text but starts with no selected item, and only its
        // text is read on save.
        section.DisplayMemberPath = "Title";
        section.Text = ActiveTeachingContextService.CurrentSection;
        section.ItemsSource = ContextManager.AllSequenceContexts;

        ContentDialog dialog = new()
        {
            Title = "Quick Context",
            Content = form,
            PrimaryButtonText = "Save",
            CloseButtonText = null,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Any result other than Save returns without registering or changing anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        await ContextManager.EnsureListLoadedAsync();
        // Resolution runs top-down because each level is registered under its parent. The
        // classroom comes from an exact selection or is registered from the typed text. The
        // sub-theme is then found by name inside that classroom or registered, and the classroom
        // is taken again from the call that links the two.
        ClassRoom selectedClassRoom = ExactSelection(classroom, item => item.ClassName)
            ?? await ContextManager.RegisterClassRoomAsync(classroom.Text);
        SubClassRoom? selectedSubClassRoom = selectedClassRoom.SubClassRooms.FirstOrDefault(item => item.SubClassName.Equals(subClassroom.Text?.Trim(), StringComparison.CurrentCultureIgnoreCase))
            ?? ContextManager.RegisterSubClassRoom(subClassroom.Text ?? string.Empty, string.Empty, string.Empty);
        selectedClassRoom = ContextManager.RegisterClassRoomSubClassRoom(selectedClassRoom.ClassName, selectedSubClassRoom);
        // The topic follows the same rule as the classroom and is registered under the resolved
        // sub-theme. The sub-topic is matched by name within the resolved topic.
        SubClassRoomTopic? selectedTopic = ExactSelection(topic, item => item.Title)
            ?? await ContextManager.AddSubClassRoomTopicAsync(selectedSubClassRoom, topic.Text ?? string.Empty, string.Empty, SubClassTopicType.TopicSetup, string.Empty);
        SubClassRoomSubTopic? selectedSubTopic = selectedTopic.SubTopic.FirstOrDefault(item => item.Title.Equals(subTopic.Text?.Trim(), StringComparison.CurrentCultureIgnoreCase))
            ?? ContextManager.RegisterSubClassRoomSubTopic(subTopic.Text ?? string.Empty, string.Empty, SubClassTopicType.TopicSetup, string.Empty);
        // These name-based registrations link the full path from classroom down to sub-topic,
        // using the resolved names.
        ContextManager.RegisterClassRoomSubClassRoomTopic(selectedClassRoom.ClassName, selectedSubClassRoom.SubClassName, selectedTopic.Title);
        ContextManager.RegisterClassRoomSubClassRoomTopicSubTopic(selectedClassRoom.ClassName, selectedSubClassRoom.SubClassName, selectedTopic.Title, selectedSubTopic.Title);
        if (family == QuickTeachingFamily.CoursePlanning)
            await ContextManager.RegisterSequenceContextAsync(section.Text ?? string.Empty, string.Empty);

        // Outside course planning, the section already in the active context is passed through
        // unchanged.
        await ActiveTeachingContextService.SetCurrentSequenceContextAsync(
            selectedClassRoom,
            selectedSubClassRoom,
            selectedTopic,
            selectedSubTopic,
            family == QuickTeachingFamily.CoursePlanning ? section.Text ?? string.Empty : ActiveTeachingContextService.CurrentSection,
            CancellationToken.None);
        await RefreshContextDisplayAsync();

        if (continueAfterActivation)
            ViewModel.NavigateToAskTiaRequested(ActiveTeachingContextService.CreateQuickTeachingActivationRequest());
    }

    /// <summary>
    /// Returns the selected item only when its label still equals the typed text, trimmed and
    /// ignoring case. For example, if the user selects "Grade 7" and then types "Grade 8", this
    /// returns null, and the caller registers "Grade 8" rather than reusing the old item.
    /// </summary>
    static T? ExactSelection<T>(ComboBox combo, Func<T, string> label) where T : class
        => combo.SelectedItem is T item && string.Equals(label(item), combo.Text?.Trim(), StringComparison.CurrentCultureIgnoreCase)
            ? item
            : null;

    /// <summary>
    /// Shows the package preview and returns the chosen options. Returns null when the user closes
    /// the dialog, declines the replacement confirmation or mistypes the phrase.
    /// </summary>
    async System.Threading.Tasks.Task<(bool AllowReplacingExistingData, bool ReplaceExistingData, bool IncludeAttachments)?> ConfirmStudentVaultImportAsync(NorraVio.WinUI.Services.Privacy.StudentVaultImportPreviewResult preview)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = preview.Message, TextWrapping = TextWrapping.Wrap, });
        // The export time is shown in the "u" universal sortable format.
        stack.Children.Add(new TextBlock
        {
            Text = $"Format {preview.Manifest.FormatVersion}, exported {preview.Manifest.ExportedUtc:u}, schema {preview.Manifest.MaximumSchemaVersion}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // The import checkbox is checked and enabled exactly when the preview allows an import.
        // The attachments box can only be ticked when the package has attachments and can be
        // imported.
        var replace = new CheckBox
        {
            Content = "Allow safe import into this empty/new Student Vault",
            IsChecked = preview.CanImport,
            IsEnabled = preview.CanImport,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var attachments = new CheckBox
        {
            Content = preview.HasAttachments ? "Also add imported attachment files where Windows permits it" : "No attachment files are in this package",
            IsChecked = false,
            IsEnabled = preview.HasAttachments && preview.CanImport,
            Margin = new Thickness(0, 8, 0, 0),
        };
        stack.Children.Add(replace);
        stack.Children.Add(attachments);
        // Replacement is opt-in and is enabled only when the preview allows it to be requested.
        var replaceExistingData = new CheckBox
        {
            Content = "Replace existing Student Vault data with this package after a second confirmation",
            IsChecked = false,
            IsEnabled = preview.CanRequestReplacement,
            Margin = new Thickness(0, 8, 0, 0),
        };
        stack.Children.Add(replaceExistingData);

        var result = await DialogService.ShowContentAsync(XamlRoot, "Import Student Vault", stack, preview.CanImport || preview.CanRequestReplacement ? "Import" : "Close");
        // When the package can neither be imported nor replace the existing data, the dialog only
        // offers "Close". A primary result then returns nothing, so the checkboxes are ignored.
        if (result is not ContentDialogResult.Primary || !(preview.CanImport || preview.CanRequestReplacement))
            return null;
        // Replacing needs two more steps after the main dialog: a destructive confirmation, then
        // the phrase typed exactly. The comparison is ordinal, so typing "replace" in lower case
        // returns null.
        if (replaceExistingData.IsChecked == true)
        {
            var confirm = await DialogService.ShowConfirmationAsync(
                XamlRoot,
                "Replace Student Vault",
                "A verified backup of your current Student Vault data will be created first. The selected package will replace the current Student Vault.",
                "Replace Student Vault",
                isPrimaryDestructive: true);
            if (!confirm)
                return null;
            string phrase = "REPLACE";
            string? acknowledgement = await StartupTextPromptService.AskAsync(XamlRoot, "Type the acknowledgement", $"Type {phrase} exactly to proceed.", phrase, null, TwoParametersEqual);
            if (!string.Equals(acknowledgement, phrase, StringComparison.Ordinal))
                return null;
            // On this path the first flag is true whatever the import checkbox shows, and the
            // attachments choice is passed through.
            return (true, ReplaceExistingData: true, attachments.IsChecked == true);
        }
        // Without replacement, the first flag mirrors the import checkbox. An unchecked box
        // therefore returns a result with that flag false rather than null.
        return (replace.IsChecked == true, ReplaceExistingData: false, attachments.IsChecked == true);
    }
}
