using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Lets the teacher pick a classroom, one of its sequences and one of that sequence's lessons
/// before content is added. Returns null on cancel; the Use button stays disabled until a lesson
/// is chosen.
/// </summary>
public static class ContextSelectionDialog
{
    /// <summary>
    /// The repositories are queried again each time the selection changes, not once up front; only
    /// the classroom list is loaded when the dialog is built.
    /// </summary>
    public static async Task<ContextCatalogSelection?> PromptAsync(
        XamlRoot xamlRoot,
        ClassroomRepository classroomService,
        SequenceRepository sequencePlanService,
        LessonRepository lessonPlanService,
        ContextAddTarget target)
    {
        var classroom = new ComboBox
        {
            Header = "Classroom",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberPath = nameof(Classroom.Name),
            ItemsSource = classroomService.GetAll()
        };
        var sequence = new ComboBox
        {
            Header = "Sequence",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberPath = nameof(Sequence.Title)
        };
        var lesson = new ComboBox
        {
            Header = "Lesson",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberPath = nameof(TeachingLesson.Title)
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Choose the teaching context for {target.DisplayName}.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(classroom);
        panel.Children.Add(sequence);
        panel.Children.Add(lesson);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Choose context",
            Content = panel,
            PrimaryButtonText = "Use context",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };

        // Picking another classroom empties the lesson list and disables Use, because the earlier
        // lesson belongs to the old classroom.
        classroom.SelectionChanged += (_, _) =>
        {
            sequence.ItemsSource = classroom.SelectedItem is Classroom selected
                ? sequencePlanService.GetByClassroomId(selected.Id)
                : null;
            lesson.ItemsSource = null;
            dialog.IsPrimaryButtonEnabled = false;
        };
        // Picking another sequence replaces the lesson list and disables Use until a lesson from
        // the new list is chosen.
        sequence.SelectionChanged += (_, _) =>
        {
            lesson.ItemsSource = sequence.SelectedItem is Sequence selected
                ? lessonPlanService.GetBySequenceId(selected.Id)
                : null;
            dialog.IsPrimaryButtonEnabled = false;
        };
        lesson.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = lesson.SelectedItem is TeachingLesson;

        // All three selections are checked again after Use is pressed. If any of them is missing,
        // the result is null, as if the dialog was canceled.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || classroom.SelectedItem is not Classroom chosenClassroom
            || sequence.SelectedItem is not Sequence chosenSequence
            || lesson.SelectedItem is not TeachingLesson chosenLesson)
        {
            return null;
        }

        return new ContextCatalogSelection(chosenClassroom.Id, chosenSequence.Id, chosenLesson.Id);
    }
}
