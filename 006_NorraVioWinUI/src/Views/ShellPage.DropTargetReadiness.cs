/*
 * Makes sure a lesson or sequence is active before a dropped item is placed, by letting the user
 * pick an existing record or create a new one, and also exports teaching data to a .db file and
 * reads file paths from a drag payload. The lesson check needs an active classroom, and when no
 * sequence is active it runs the sequence check first, so a new lesson gets both a classroom id
 * and a sequence id. Both checks read and change the shared ActiveTeachingContextService state. On
 * a cancel they write a status line saying the original item scope is preserved and return false.
 * Records are created through repositories resolved from App.Services and are inserted before they
 * are made active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Repositories;
using NorraVio.Models;
using NorraVio.WinUI;
using NorraVio.WinUI.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Always shows the lesson dialog once a classroom and sequence are active; it does not check
    /// for an already active lesson. It returns true after activating the chosen or newly inserted
    /// lesson, and false on any cancel.
    /// </summary>
    private async Task<bool> EnsureLessonDropTargetReadyAsync()
    {
        if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
        {
            await ShowContextDropMessageDialogAsync(
                "No Classroom is currently active",
                "Please select or create a Classroom first.");

            ContextManager.StatusText =
                "Lesson drop canceled: no Classroom is active. Original item scope preserved.";
            App.Services.GetRequiredService<IAppStatusMessageService>()
                .ShowInfo("Move canceled.", "context-move", null, "Shell");
            return false;
        }

        if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
        {
            // Shows the sequence dialog here. The id is checked again afterwards, so the lesson is
            // only built when a sequence id is really set, not just when the call returned true.
            var sequenceReady = await EnsureSequenceDropTargetReadyAsync();

            if (!sequenceReady ||
                string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
            {
                ContextManager.StatusText =
                    "Lesson drop canceled: no Sequence is active. Original item scope preserved.";
                App.Services.GetRequiredService<IAppStatusMessageService>()
                    .ShowInfo("Move canceled.", "context-move", null, "Shell");
                return false;
            }
        }

        var lessons = App.Services.GetRequiredService<LessonRepository>();
        var classrooms = App.Services.GetRequiredService<ClassroomRepository>();
        // May return no classroom; the null-conditional uses below then leave SchoolYear and Term
        // null on the new lesson.
        var classroom = classrooms.GetById(ActiveTeachingContextService.ActiveClassroomId);
        var existingLessons = lessons
            .GetBySequenceId(ActiveTeachingContextService.ActiveSequenceId)
            .ToList();

        var createNewOption = new RadioButton
        {
            Content = "Create new Lesson:",
            IsChecked = true
        };

        var titleBox = new TextBox
        {
            Text = "New Lesson",
            Header = "Title"
        };

        // With zero lessons in the sequence, this option and the picker are disabled and the
        // picker has SelectedIndex -1, so OK can only create a new lesson.
        var selectExistingOption = new RadioButton
        {
            Content = "Select existing Lesson:",
            IsEnabled = existingLessons.Count > 0
        };

        var lessonPicker = new ComboBox
        {
            ItemsSource = existingLessons,
            DisplayMemberPath = "Title",
            SelectedIndex = existingLessons.Count > 0 ? 0 : -1,
            IsEnabled = existingLessons.Count > 0
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 420
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose where to add this item.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(createNewOption);
        panel.Children.Add(titleBox);
        panel.Children.Add(selectExistingOption);
        panel.Children.Add(lessonPicker);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "No Lesson is currently active",
            Content = panel,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // Any result other than OK counts as a cancel. Unlike the no-classroom branch, this path
        // only sets the status text and shows no status message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ContextManager.StatusText =
                "Lesson drop canceled. Original item scope preserved.";
            return false;
        }

        // Both checks are needed: if the existing option is checked but nothing is selected,
        // control falls through and a new lesson is created.
        if (selectExistingOption.IsChecked == true &&
            lessonPicker.SelectedItem is TeachingLesson existingLesson)
        {
            ActiveTeachingContextService.SetActiveLesson(existingLesson.Id);
            return true;
        }

        // One timestamp is used for both CreatedAt and UpdatedAt. A blank or whitespace title
        // becomes "New Lesson", and "  Intro  " becomes "Intro". The length is fixed at 45
        // minutes.
        var now = DateTime.UtcNow;
        var lesson = new TeachingLesson
        {
            Id = Guid.NewGuid().ToString("N"),
            ClassroomId = ActiveTeachingContextService.ActiveClassroomId,
            SequenceId = ActiveTeachingContextService.ActiveSequenceId,
            Title = string.IsNullOrWhiteSpace(titleBox.Text)
                ? "New Lesson"
                : titleBox.Text.Trim(),
            SchoolYear = classroom?.SchoolYear,
            Term = classroom?.Term,
            LengthMinutes = 45,
            CreatedAt = now,
            UpdatedAt = now
        };

        lessons.Insert(lesson);
        ActiveTeachingContextService.SetActiveLesson(lesson.Id);
        return true;
    }

    /// <summary>
    /// Same pattern as the lesson check, one level up. It always shows the dialog once a classroom
    /// is active, lists that classroom's sequences, and either activates one or inserts a new
    /// draft.
    /// </summary>
    private async Task<bool> EnsureSequenceDropTargetReadyAsync()
    {
        if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
        {
            await ShowContextDropMessageDialogAsync(
                "No Classroom is currently active",
                "Please select or create a Classroom before adding items to a Sequence.");

            ContextManager.StatusText =
                "Sequence drop canceled: no Classroom is active. Original item scope preserved.";
            App.Services.GetRequiredService<IAppStatusMessageService>()
                .ShowInfo("Move canceled.", "context-move", null, "Shell");
            return false;
        }

        var sequences = App.Services.GetRequiredService<SequenceRepository>();
        var classrooms = App.Services.GetRequiredService<ClassroomRepository>();
        var classroom = classrooms.GetById(ActiveTeachingContextService.ActiveClassroomId);
        var existingSequences = sequences
            .GetByClassroomId(ActiveTeachingContextService.ActiveClassroomId)
            .ToList();

        var createNewOption = new RadioButton
        {
            Content = "Create new Sequence:",
            IsChecked = true
        };

        var titleBox = new TextBox
        {
            Text = "New Sequence",
            Header = "Title"
        };

        var selectExistingOption = new RadioButton
        {
            Content = "Select existing Sequence:",
            IsEnabled = existingSequences.Count > 0
        };

        var sequencePicker = new ComboBox
        {
            ItemsSource = existingSequences,
            DisplayMemberPath = "Title",
            SelectedIndex = existingSequences.Count > 0 ? 0 : -1,
            IsEnabled = existingSequences.Count > 0
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 420
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose where to add this item.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(createNewOption);
        panel.Children.Add(titleBox);
        panel.Children.Add(selectExistingOption);
        panel.Children.Add(sequencePicker);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "No Sequence is currently active",
            Content = panel,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ContextManager.StatusText =
                "Sequence drop canceled. Original item scope preserved.";
            return false;
        }

        // A checked existing option with no selected item falls through to creating a new
        // sequence, as in the lesson dialog.
        if (selectExistingOption.IsChecked == true &&
            sequencePicker.SelectedItem is Sequence existingSequence)
        {
            ActiveTeachingContextService.SetActiveSequence(existingSequence.Id);
            return true;
        }

        var now = DateTime.UtcNow;
        // If the classroom lookup failed, SubjectId becomes an empty string and SchoolYear and
        // Term become null. SortOrder is then asked for with a null id, year and term.
        var sequence = new Sequence
        {
            Id = Guid.NewGuid().ToString("N"),
            ClassroomId = ActiveTeachingContextService.ActiveClassroomId,
            SubjectId = classroom?.SubjectId ?? string.Empty,
            SchoolYear = classroom?.SchoolYear,
            Term = classroom?.Term,
            Title = string.IsNullOrWhiteSpace(titleBox.Text)
                ? "New Sequence"
                : titleBox.Text.Trim(),
            SortOrder = sequences.GetNextSortOrder(
                classroom?.Id,
                classroom?.SchoolYear,
                classroom?.Term),
            Status = PlanStatus.Draft,
            CreatedAt = now,
            UpdatedAt = now
        };

        sequences.Insert(sequence);
        ActiveTeachingContextService.SetActiveSequence(sequence.Id);
        return true;
    }

    /// <summary>
    /// An async void click handler. Every exception inside the try is caught here, so none escapes
    /// to the dispatcher, and the failure dialog is shown once the try block ends.
    /// </summary>
    private async void ExportTeachingDataButton_Click(object sender, RoutedEventArgs e)
    {
        var exportFailed = false;

        try
        {
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = $"NorraVio-{DateTime.Now:yyyy-MM-dd}"
            };
            picker.FileTypeChoices.Add("NorraVio database", new List<string> { ".db" });

            // A desktop WinUI picker must be tied to a window handle. When App.CurrentWindow is
            // null, the picker is shown without that step.
            if (App.CurrentWindow != null)
            {
                InitializeWithWindow.Initialize(
                    picker,
                    WindowNative.GetWindowHandle(App.CurrentWindow));
            }

            var file = await picker.PickSaveFileAsync();
            // A null file means the user dismissed the picker. The handler returns with no message
            // and no failure flag.
            if (file == null)
            {
                return;
            }

            var result = App.Services
                .GetRequiredService<ITeachingDataTransferService>()
                .Export(file.Path);

            await ShowTeachingDataMessageAsync("Teaching data exported", result.SafeMessage);
        }
        catch
        {
            // This also catches a failure of the success dialog itself, so in that case the
            // failure message follows an export that may already have written the file.
            exportFailed = true;
        }

        if (exportFailed)
        {
            await ShowTeachingDataMessageAsync(
                "Teaching data export did not complete",
                "No source teaching data was changed. Choose another destination and try again.");
        }
    }

    /// <summary>
    /// Returns the distinct paths of the dropped files. Folders and other non-file items are
    /// dropped, and blank paths are skipped.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetDroppedFilePathsAsync(DragEventArgs e)
    {
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();

            return items
                .OfType<StorageFile>()
                .Select(file => file.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            // Any failure reading the payload gives an empty list, so callers see it the same as a
            // drop with no files.
            return Array.Empty<string>();
        }
    }
}
