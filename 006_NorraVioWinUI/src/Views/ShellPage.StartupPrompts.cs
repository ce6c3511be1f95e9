/*
 * Shows the shell page's startup and context dialogs. The first offers to restore the Student
 * Vault when the teaching database's link to it is reported as missing or mismatched. The second
 * reminds the user to export the vault when the reminder service asks for it. The third is a form
 * that resolves or creates a classroom, sequence and lesson and makes them the active teaching
 * context. Services are resolved from App.Services when each prompt runs, and the two vault
 * prompts return silently if reading their status throws. The context form keeps its state in
 * local variables captured by its event handlers, and the create/activate result is read again
 * after the dialog closes.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Services;
using Windows.ApplicationModel.DataTransfer;
using WinRT;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage
{
    /// <summary>
    /// Asks the user whether to restore the vault only when the transfer status reports the exact
    /// binding text checked below. The title and first paragraph depend on whether a local vault
    /// exists.
    /// </summary>
    private async Task PromptForStudentVaultFastStartAsync()
    {
        NorraVio.WinUI.Services.Privacy.StudentVaultTransferStatus status;
        try
        {
            // The bare catch ends the prompt on any failure, whether resolving the service or
            // reading its status fails.
            status = App.Services.GetRequiredService<NorraVio.WinUI.Services.Privacy.IStudentVaultTransferService>().GetStatus();
        }
        catch
        {
            // Keep the shell usable if the transfer service is unavailable at startup.
            return;
        }

        // The comparison is ordinal and exact, so any other binding value, including null, ends
        // the prompt with no dialog.
        if (!string.Equals(status.TeachingBinding, "Missing or mismatched", StringComparison.Ordinal))
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = status.LocalVaultAvailable ? "Protected student data is not available" : "Student Vault not found",
            XamlRoot = XamlRoot,
            PrimaryButtonText = "Restore Student Vault from Backup…",
            SecondaryButtonText = "Continue Without Student Features",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        // With a local vault present, the imported database points at protected
                        // data it does not carry. Without one, the text says only that student
                        // features are unavailable.
                        Text = status.LocalVaultAvailable
                            ? "This teaching database was imported without the protected student data it references."
                            : "NorraVio can still open your teaching materials, lessons, worksheets, and planning data, but student-specific features are unavailable.",
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 15,
                        LineHeight = 22,
                    },
                    new TextBlock
                    {
                        Text = "Locate the existing Student Vault to restore access to protected student data.",
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        LineHeight = 20,
                        Opacity = 0.8,
                    },
                },
            },
        };

        var result = await dialog.ShowAsync();
        // The secondary button, Cancel and any other dismissal all end here without restoring.
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await ImportStudentVaultAsync();
    }

    /// <summary>
    /// Builds a three-level form for classroom, sequence and lesson, prefilled from the active
    /// context, and sends it to QuickTeachingContextService. When continueAfterActivation is true,
    /// the continuation dialog follows any successful activation, whichever button was used.
    /// </summary>
    private async Task PromptForActiveContextIfNeededAsync(bool continueAfterActivation)
    {
        var classroomRepository = App.Services.GetRequiredService<NorraVio.Repositories.ClassroomRepository>();
        var sequenceRepository = App.Services.GetRequiredService<NorraVio.Repositories.SequenceRepository>();
        var lessonRepository = App.Services.GetRequiredService<NorraVio.Repositories.LessonRepository>();
        var subjectRepository = App.Services.GetRequiredService<NorraVio.Repositories.SubjectRepository>();
        var continuationService = App.Services.GetRequiredService<NorraVio.WinUI.Services.QuickTeachingContextService>();
        var classroomName = EditableCombo("Classroom name");
        var subject = new TextBox { Header = "Subject", PlaceholderText = "History" };
        var sequenceName = EditableCombo("Sequence name");
        var sequenceObjective = new TextBox { Header = "Learning objective", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, HorizontalAlignment = HorizontalAlignment.Stretch };
        var lessonName = EditableCombo("Lesson name");
        var lessonObjective = new TextBox { Header = "Learning objective", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, HorizontalAlignment = HorizontalAlignment.Stretch };
        var validation = new TextBlock { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Firebrick), TextWrapping = TextWrapping.Wrap };
        // The lesson objective is overwritten by a newly selected lesson only while this flag is
        // false. Nothing in this method resets it once set.
        bool lessonObjectiveWasManuallyEdited = false;
        // Set only while code writes the objective box, so the TextChanged handler can tell those
        // writes from typing.
        bool applyingInheritedObjective = false;
        string inheritedLessonObjective = string.Empty;
        // The classrooms are read once, sorted by name, and serve both as the dropdown items and
        // as the lookup for typed classroom names.
        var classrooms = classroomRepository.GetAll().OrderBy(item => item.Name).ToList();
        classroomName.ItemsSource = classrooms;
        classroomName.DisplayMemberPath = nameof(NorraVio.Models.Classroom.Name);
        // Selecting a classroom copies its name and its subject's display name into the form,
        // falling back to the raw SubjectId when the subject lookup returns null. It then locks
        // the subject box.
        classroomName.SelectionChanged += (_, _) =>
        {
            // A cleared selection (null) leaves the typed name and subject as they are.
            if (classroomName.SelectedItem is not NorraVio.Models.Classroom selected)
                return;
            classroomName.Text = selected.Name;
            subject.Text = subjectRepository.GetById(selected.SubjectId)?.DisplayName ?? selected.SubjectId;
            subject.IsReadOnly = true;
        };
        sequenceName.SelectionChanged += (_, _) =>
        {
            if (sequenceName.SelectedItem is not NorraVio.Models.Sequence selected)
                return;
            sequenceName.Text = selected.Title;
            sequenceObjective.Text = selected.GoalText ?? string.Empty;
        };
        lessonName.SelectionChanged += (_, _) =>
        {
            if (lessonName.SelectedItem is not NorraVio.Models.TeachingLesson selected)
                return;
            lessonName.Text = selected.Title;
            // The selected lesson's objectives fill the box only until the objective counts as
            // manually edited.
            if (!lessonObjectiveWasManuallyEdited) lessonObjective.Text = selected.LearningObjectives;
        };
        sequenceObjective.TextChanged += (_, _) =>
        {
        };
        lessonObjective.TextChanged += (_, _) =>
        {
            // A change made outside the guard counts as a manual edit when its trimmed text
            // differs, ignoring case, from inheritedLessonObjective. That value stays empty here,
            // so typing "Compare sources" sets the flag, while typing only spaces does not.
            if (!applyingInheritedObjective && !string.Equals(lessonObjective.Text.Trim(), inheritedLessonObjective, StringComparison.OrdinalIgnoreCase)) lessonObjectiveWasManuallyEdited = true;
        };
        // A submitted classroom name is matched, trimmed and ignoring case, against the list
        // loaded at open. Exactly one match selects it and restores its stored spelling, so
        // "history 7b" becomes "History 7B". No match clears the selection so the name is treated
        // as new. Two or more matches leave the selection unchanged.
        classroomName.TextSubmitted += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(classroomName.Text))
                return;
            var matches = classrooms.Where(item => item.Name.Equals(classroomName.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                classroomName.SelectedItem = matches[0];
                classroomName.Text = matches[0].Name;
            }
            else if (matches.Count == 0)
            {
                classroomName.SelectedItem = null;
            }
        };
        sequenceName.TextSubmitted += (_, _) =>
        {
            // Sequence lookup needs a resolved classroom. If there is none, the sequence selection
            // is left as it was.
            if (!ActiveClassroomId(classroomRepository, classroomName.Text, out var classroomId))
                return;
            var title = sequenceName.Text.Trim();
            // Sequence titles must match exactly, with case, unlike classroom names. A blank title
            // gives null matches, which fails the Count pattern and clears the selection.
            var matches = !string.IsNullOrWhiteSpace(title) ? SequencesTitled(classroomId, title) : null;
            if (matches is { Count: 1 })
            {
                sequenceName.SelectedItem = matches[0];
                sequenceName.Text = matches[0].Title;
            }
            else
            {
                sequenceName.SelectedItem = null;
            }
        };
        lessonName.TextSubmitted += (_, _) =>
        {
            if (!ActiveClassroomId(classroomRepository, classroomName.Text, out var classroomId))
                return;
            var title = lessonName.Text.Trim();
            // The sequence comes from the current selection, or else from the first sequence in
            // the classroom with exactly the typed title. With neither, the id is null and the
            // lesson selection is cleared.
            var sequenceId = ((sequenceName.SelectedItem as NorraVio.Models.Sequence)?.Id ?? SequencesTitled(classroomId, sequenceName.Text.Trim()).FirstOrDefault()?.Id);
            // Lesson titles are compared exactly and case-sensitively within that sequence.
            var matches = !string.IsNullOrWhiteSpace(sequenceId) && !string.IsNullOrWhiteSpace(title) ? lessonRepository.GetBySequenceId(sequenceId).Where(item => string.Equals(item.Title, title, StringComparison.Ordinal)).ToList() : null;
            if (matches is { Count: 1 })
            {
                lessonName.SelectedItem = matches[0];
                lessonName.Text = matches[0].Title;
            }
            else
            {
                lessonName.SelectedItem = null;
            }
        };

        // A classroom counts as resolved when it is selected, or when exactly one classroom has the
        // typed name (trimmed, ignoring case).
        bool ActiveClassroomId(NorraVio.Repositories.ClassroomRepository repository, string? typedName, out string classroomId)
        {
            // A selected classroom wins even if its text has since been edited.
            if (classroomName.SelectedItem is NorraVio.Models.Classroom selected)
            {
                classroomId = selected.Id;
                return true;
            }

            // Unlike the snapshot used on submit, this queries the repository again. For example,
            // two classrooms named "Math" give a count of two, so this returns false with an empty
            // id. A null typed name matches nothing.
            var matches = repository.GetAll().Where(item => item.Name.Equals(typedName?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            classroomId = matches.Count == 1 ? matches[0].Id : string.Empty;
            return matches.Count == 1;
        }

        // A strict title match is exact and case-sensitive.
        List<NorraVio.Models.Sequence> SequencesTitled(string classroomId, string title)
            => sequenceRepository.GetByClassroom(classroomId).Where(item => string.Equals(item.Title, title, StringComparison.Ordinal)).ToList();

        // Fills the sequence choices for one classroom, each shown by Title. In this method it
        // runs only while the active classroom is preloaded.
        void RefreshSequenceOptions(NorraVio.Models.Classroom classroom)
        {
            sequenceName.ItemsSource = sequenceRepository.GetByClassroom(classroom.Id);
            sequenceName.DisplayMemberPath = nameof(NorraVio.Models.Sequence.Title);
        }

        // Fills the lesson choices for one sequence, each shown by Title. In this method it runs
        // only while the active sequence is preloaded.
        void RefreshLessonOptions(NorraVio.Models.Sequence sequence)
        {
            lessonName.ItemsSource = lessonRepository.GetBySequenceId(sequence.Id);
            lessonName.DisplayMemberPath = nameof(NorraVio.Models.TeachingLesson.Title);
        }

        // Written under the guard, so the TextChanged handler does not count it as a manual edit.
        void AssignLessonObjectiveControl(string? objective)
        {
            applyingInheritedObjective = true;
            // The finally block clears the guard even if assigning Text throws, so later typing is
            // still detected.
            try { lessonObjective.Text = objective ?? string.Empty; }
            finally { applyingInheritedObjective = false; }
        }

        // Each level is preloaded from ActiveTeachingContextService on its own. A blank or unknown
        // id skips only that level, so a sequence can be preloaded even when its classroom is not
        // found.
        var activeClassroom = !string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId) ? classroomRepository.GetById(ActiveTeachingContextService.ActiveClassroomId!) : null;
        if (activeClassroom is not null)
        {
            classroomName.SelectedItem = activeClassroom;
            classroomName.Text = activeClassroom.Name;
            subject.Text = subjectRepository.GetById(activeClassroom.SubjectId)?.DisplayName ?? activeClassroom.SubjectId;
            subject.IsReadOnly = true;
            RefreshSequenceOptions(activeClassroom);
        }
        var activeSequence = !string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId) ? sequenceRepository.GetById(ActiveTeachingContextService.ActiveSequenceId!) : null;
        if (activeSequence is not null)
        {
            sequenceName.SelectedItem = activeSequence;
            sequenceName.Text = activeSequence.Title;
            sequenceObjective.Text = activeSequence.GoalText ?? string.Empty;
            RefreshLessonOptions(activeSequence);
        }
        var activeLesson = !string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId) ? lessonRepository.GetById(ActiveTeachingContextService.ActiveLessonId!) : null;
        if (activeLesson is not null)
        {
            lessonName.SelectedItem = activeLesson;
            lessonName.Text = activeLesson.Title;
            AssignLessonObjectiveControl(activeLesson.LearningObjectives);
            // The preloaded objective was written under the guard, so this marks it explicitly.
            // Picking another lesson then keeps the active lesson's objective text.
            lessonObjectiveWasManuallyEdited = true;
        }
        // There are two equal star columns and seven auto-height rows. The levels start at rows 0,
        // 2 and 4, leaving row 6 for the validation text across both columns.
        var contextLayout = new Microsoft.UI.Xaml.Controls.Grid { Width = 760, MaxWidth = 760, ColumnSpacing = 20, RowSpacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
        contextLayout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        contextLayout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        for (int row = 0; row < 7; row++) contextLayout.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        AddLevel(contextLayout, 0, "Classroom", classroomName, subject);
        AddLevel(contextLayout, 2, "Sequence", sequenceName, sequenceObjective);
        AddLevel(contextLayout, 4, "Lesson", lessonName, lessonObjective);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(validation, 6);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(validation, 2);
        contextLayout.Children.Add(validation);
        // Set by the button handler and read after the dialog closes. It stays null if the dialog
        // is dismissed without pressing Create or Continue.
        QuickTeachingContextCompletionResult? completion = null;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Width = 820,
            MinWidth = 820,
            MaxWidth = 860,
            Title = "Quick Teaching Context",
            Content = contextLayout,
            PrimaryButtonText = "Create / Activate",
            SecondaryButtonText = "Continue →",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Resources =
            {
                // Default WinUI dialog bounds can otherwise reflow this questionnaire into narrow columns.
                ["ContentDialogMinWidth"] = 820d,
                ["ContentDialogMaxWidth"] = 860d,
            },
        };

        // Typed names without a selected item go with a null Id, so the service creates that level.
        // The deferral keeps the dialog open until the service answers; a failure keeps it open
        // with the reason so the teacher can correct the input. Activating items that all existed
        // already counts as done.
        async void CreateOrActivate(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                completion = await continuationService.CreateOrActivateAsync(new QuickTeachingContextRequest(
                    (classroomName.SelectedItem as NorraVio.Models.Classroom)?.Id,
                    classroomName.Text,
                    subject.Text,
                    (sequenceName.SelectedItem as NorraVio.Models.Sequence)?.Id,
                    sequenceName.Text,
                    sequenceObjective.Text,
                    (lessonName.SelectedItem as NorraVio.Models.TeachingLesson)?.Id,
                    lessonName.Text,
                    lessonObjective.Text));
                if (completion.Context.Success)
                    return;
                // A failed rollback gets a fixed message telling the teacher to check the lists.
                // Every other failure shows the service's own message.
                validation.Text = completion.Stage == QuickTeachingContextCompletionStage.RollbackFailed
                    ? "The teaching context could not be completed, and items created for it could not all be removed again. Check the classroom, sequence and lesson lists."
                    : completion.Message;
                // Cancelling the click keeps the dialog open, with the validation text visible for
                // correction.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
        dialog.PrimaryButtonClick += CreateOrActivate;
        // Continue creates or activates the same way; its dialog result then triggers the
        // continuation step after a successful activation.
        dialog.SecondaryButtonClick += CreateOrActivate;
        var result = await dialog.ShowAsync();
        // Success is checked on the captured completion, not on the dialog result. A failed
        // attempt followed by Cancel leaves a non-null completion with Success false, so nothing
        // is refreshed.
        if (completion?.Context.Success == true)
        {
            // The context labels and switch options are refreshed before any continuation dialog
            // opens, so it sees the new context.
            ViewModel.RefreshContextLabels();
            await ViewModel.LoadContextSwitchOptionsAsync();
            if (result == ContentDialogResult.Secondary || continueAfterActivation)
                await App.Services.GetRequiredService<NorraVio.WinUI.Services.TeachingWorkContinuationService>().ShowAsync(XamlRoot);
        }
    }

    /// <summary>
    /// Shows the vault export reminder at most once per page instance. The flag is set only when
    /// the dialog is actually about to show, so calls that return early can try again later. A
    /// missing vault or a mismatched binding is left to the restore prompt instead.
    /// </summary>
    private async Task ShowStartupVaultReminderIfNeededAsync()
    {
        if (_startupVaultReminderShown)
        {
            return;
        }

        NorraVio.WinUI.Services.Privacy.StudentVaultTransferStatus status;
        NorraVio.WinUI.Services.Privacy.StudentVaultExportReminderEvaluation evaluation;
        try
        {
            status = App.Services.GetRequiredService<NorraVio.WinUI.Services.Privacy.IStudentVaultTransferService>().GetStatus();
            if (!status.LocalVaultAvailable || string.Equals(status.TeachingBinding, "Missing or mismatched", StringComparison.Ordinal))
            {
                return;
            }

            // Evaluate runs inside the same try block, so a failing reminder service also ends the
            // prompt silently.
            evaluation = App.Services.GetRequiredService<NorraVio.WinUI.Services.Privacy.IStudentVaultExportReminderService>().Evaluate();
        }
        catch
        {
            // Startup guidance must not interrupt teaching workflows.
            return;
        }

        if (!evaluation.ShouldRemind)
        {
            return;
        }

        // The flag is set before awaiting ShowAsync, so a second call made while this dialog is
        // open returns at once.
        _startupVaultReminderShown = true;
        var dialog = new ContentDialog
        {
            Title = "Back up your Student Vault",
            Content = new TextBlock
            {
                Text = "It has been more than three months since your last protected Student Vault export. Student data is not included in regular database or cloud backups. Create a password-protected export and store it somewhere safe.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                LineHeight = 22,
            },
            PrimaryButtonText = "Export Student Vault…",
            SecondaryButtonText = "Remind Me Later",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Export only navigates to the data portability settings. It does not snooze the
            // reminder.
            NavigateToStudentDataPortability("Open Student Vault export from Data & Storage settings.");
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // Only "Remind Me Later" snoozes. "Not now" records nothing, so the reminder shows
            // again whenever Evaluate still says it should.
            try
            {
                // Only I/O, access and invalid-operation exceptions are absorbed here. Any other
                // exception from Snooze propagates to the caller.
                App.Services.GetRequiredService<NorraVio.WinUI.Services.Privacy.IStudentVaultExportReminderService>().Snooze();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The foreground guidance is not allowed to break startup; the reminder simply repeats next launch.
            }
        }
    }

    /// <summary>
    /// The message is set as plain Content without wrapping, which suits short texts. Use
    /// ShowTextDialogAsync for longer ones.
    /// </summary>
    /// <summary>
    /// Hands the message to screen readers without interrupting what they are reading.
    /// </summary>
    private Task AnnouncePolitelyAsync(string message)
    {
        // Reuses the page's existing automation peer, or creates one, and raises a notification
        // tagged with the activity id "ShellProgress". It completes synchronously and returns a
        // finished task so callers can await it like the dialog helpers.
        var peer = Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.FromElement(this)
            ?? Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(
            Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationKind.Other,
            Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationProcessing.All,
            message,
            "ShellProgress");
        return Task.CompletedTask;
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        // The dialog has only an OK close button, so the awaited result is discarded.
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "OK",
        }.ShowAsync();
    }

    private async Task ShowTextDialogAsync(string title, string message)
    {
        // Wraps the message in a TextBlock so long text breaks across lines inside the dialog. The
        // result is ignored.
        await new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot,
        }.ShowAsync();
    }
}
