/*
 * Keeps a cascading classroom, sequence and lesson picker in sync, and makes the lesson objective
 * follow the sequence goal until it is pinned. Choosing a classroom fills and locks the subject,
 * then reloads sequences. Choosing a sequence copies its goal and reloads lessons. Choosing a
 * lesson copies that lesson's objectives and locks the objective box. Three shared fields let the
 * text-changed handlers tell programmatic writes from typing. Every control and repository field
 * starts as null! and must be assigned before any handler runs.
 */
using Microsoft.UI.Xaml.Controls;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    private sealed partial class QuickTeachingContextForm
    {
        /// <summary>
        /// Last value written into the objective box; it is compared with the box text to detect
        /// user edits.
        /// </summary>
        public string? inheritedLessonObjective;
        /// <summary>
        /// True only while ApplyInheritedLessonObjective sets the box text.
        /// </summary>
        public bool applyingInheritedObjective;
        public TextBox lessonObjective = null!;
        public SequenceRepository sequences = null!;
        public ComboBox sequenceName = null!;
        public LessonRepository lessons = null!;
        public ComboBox lessonName = null!;
        /// <summary>
        /// Once true, sequence goal changes stop flowing into the lesson objective. It is set by
        /// typing or by picking an existing lesson.
        /// </summary>
        public bool lessonObjectiveWasManuallyEdited;
        public ComboBox classroomName = null!;
        public TextBox subject = null!;
        public SubjectRepository subjects = null!;
        public TextBox sequenceObjective = null!;
        public QuickTeachingContextResult? completion;
        public QuickTeachingContextService workflow = null!;
        public TextBlock validation = null!;

        public void ApplyInheritedLessonObjective(string? value)
        {
            // Null becomes empty, so the later ordinal comparison matches an empty box.
            inheritedLessonObjective = value ?? string.Empty;
            applyingInheritedObjective = true;
            lessonObjective.Text = inheritedLessonObjective;
            applyingInheritedObjective = false;
        }

        public void RefreshSequences(Classroom? selected)
        {
            // With no classroom the list is emptied rather than queried.
            var items = selected == null
                ? Array.Empty<Sequence>()
                : sequences.GetByClassroomId(selected.Id).ToArray();
            sequenceName.ItemsSource = items;
            sequenceName.DisplayMemberPath = "Title";
            // A selection is kept only if it is still in the new list; otherwise the box is
            // cleared. OnSequenceSelectionChanged ignores the resulting null selection.
            if (sequenceName.SelectedItem is Sequence current && items.All(item => item.Id != current.Id))
            {
                sequenceName.SelectedItem = null;
                sequenceName.Text = string.Empty;
            }
        }

        public void RefreshLessons(Sequence? selected)
        {
            var items = selected == null
                ? Array.Empty<TeachingLesson>()
                : lessons.GetBySequenceId(selected.Id).ToArray();
            lessonName.ItemsSource = items;
            lessonName.DisplayMemberPath = "Title";
            // Read after ItemsSource has been replaced.
            var current = lessonName.SelectedItem as TeachingLesson;
            // With no lesson, or a lesson outside the new sequence, the objective becomes editable
            // again; a dropped lesson's lock is released so it resumes following the sequence goal.
            if (current == null || items.All(item => item.Id != current.Id))
            {
                lessonName.SelectedItem = null;
                lessonName.Text = string.Empty;
                lessonObjective.IsReadOnly = false;
                if (current != null)
                {
                    lessonObjectiveWasManuallyEdited = false;
                }
            }
        }

        public void OnClassroomSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (classroomName.SelectedItem is not Classroom classroom)
            {
                return;
            }

            classroomName.Header = "Classroom name · Existing";
            classroomName.Text = classroom.Name;
            // Falls back to the raw SubjectId when no subject is found. The field is locked
            // because the classroom decides the subject.
            subject.Text = subjects.GetById(classroom.SubjectId)?.DisplayName ?? classroom.SubjectId;
            subject.IsReadOnly = true;
            RefreshSequences(classroom);
        }

        public void OnSequenceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sequenceName.SelectedItem is not Sequence sequence)
            {
                return;
            }

            sequenceName.Header = "Sequence name · Existing";
            sequenceName.Text = sequence.Title;
            sequenceObjective.Text = sequence.GoalText ?? string.Empty;
            // Runs before inheriting the goal. If a lesson from the old sequence is dropped,
            // RefreshLessons clears the edit flag, so the new goal then flows in.
            RefreshLessons(sequence);
            if (!lessonObjectiveWasManuallyEdited)
            {
                ApplyInheritedLessonObjective(sequenceObjective.Text);
            }
        }

        public void OnLessonSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lessonName.SelectedItem is not TeachingLesson lesson)
            {
                return;
            }

            lessonName.Header = "Lesson name · Existing";
            lessonName.Text = lesson.Title;
            // The lesson's own objectives replace the inherited text. The flag is set afterwards
            // so later sequence goal edits leave it alone.
            ApplyInheritedLessonObjective(lesson.LearningObjectives);
            lessonObjectiveWasManuallyEdited = true;
            lessonObjective.IsReadOnly = true;
        }

        public void OnSequenceObjectiveTextChanged(object sender, TextChangedEventArgs e)
        {
            if (lessonObjectiveWasManuallyEdited)
            {
                return;
            }

            ApplyInheritedLessonObjective(sequenceObjective.Text);
        }

        public void OnLessonObjectiveTextChanged(object sender, TextChangedEventArgs e)
        {
            // Both checks are needed. Writes made during ApplyInheritedLessonObjective are
            // ignored, and so is text equal to the inherited value. For example, if the goal
            // "Read" is pushed and the user types "Reads", the flag is set. The flag is never
            // reset here.
            if (!applyingInheritedObjective && !string.Equals(lessonObjective.Text, inheritedLessonObjective, StringComparison.Ordinal))
            {
                lessonObjectiveWasManuallyEdited = true;
            }
        }

        public void OnClassroomTextSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args)
        {
            // The comparison ignores case, so typing "7b" over a selected "7B" keeps the existing
            // classroom. Any other text means a new classroom: the selection is dropped, the
            // subject is unlocked and the sequence list is emptied.
            if (classroomName.SelectedItem is Classroom classroom
                && !string.Equals(classroom.Name, classroomName.Text, StringComparison.CurrentCultureIgnoreCase))
            {
                classroomName.SelectedItem = null;
                classroomName.Header = "Classroom name · Will be created";
                subject.IsReadOnly = false;
                RefreshSequences(null);
            }
        }
    }
}
