/*
 * Guards that run before a drop or an audio operation and return true only when the needed target
 * or pipeline is ready. Both drop guards first require an active Classroom. They then offer a
 * dialog to pick an existing Sequence or Lesson, or to create and store a new one, and make the
 * choice active in ActiveTeachingContextService. The Lesson guard runs the Sequence guard first
 * when no Sequence is active, so one drop can open two dialogs in a row. The audio guard asks the
 * readiness service about the speech pipeline, sends missing assets to the Installation Manager in
 * settings, and otherwise lets the user run a probe inside a dialog. Each path that returns false
 * writes the reason to ViewModel.StatusText, so callers only need to stop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using NorraVio.Domain;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Controls
{
    public sealed partial class ContextManagerPanel : UserControl
    {
        /// <summary>
        /// Returns true once a Lesson under the active Sequence has been made active, either chosen
        /// or newly created. Returns false if there is no Classroom, no Sequence or the dialog is
        /// canceled. Once a Classroom and Sequence are active, this method shows the Lesson dialog
        /// every time.
        /// </summary>
        private async Task<bool> EnsureLessonDropTargetReadyAsync()
        {
            // A whitespace-only id counts as no Classroom. No dialog for creating a Classroom is
            // offered here.
            if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
            {
                await ShowMessageDialogAsync(
                    "No Classroom is currently active",
                    "Please select or create a Classroom first.");
                ViewModel.StatusText = "Lesson drop canceled: no Classroom is active.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
            {
                // Shows the nested Sequence dialog. The active id is checked again after it
                // returns, so the Lesson step only runs against a Sequence that is really set.
                var sequenceReady = await EnsureSequenceDropTargetReadyAsync();
                if (!sequenceReady || string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
                {
                    ViewModel.StatusText = "Lesson drop canceled: no Sequence is active. Original item scope preserved.";
                    return false;
                }
            }

            var lessonRepository = App.Services.GetRequiredService<LessonRepository>();
            var classroomRepository = App.Services.GetRequiredService<ClassroomRepository>();
            // May be null. The new Lesson then gets null SchoolYear and Term instead of failing.
            var activeClassroom = classroomRepository.GetById(ActiveTeachingContextService.ActiveClassroomId);
            // Materialized once, because Count drives both the enabled state and the combo's
            // initial selection.
            var lessons = lessonRepository.GetBySequenceId(ActiveTeachingContextService.ActiveSequenceId).ToList();

            // Neither radio button sets a GroupName. Being children of the same StackPanel makes
            // them mutually exclusive, so checking one unchecks the other.
            var createNewRadio = new RadioButton
            {
                Content = "Create new Lesson:",
                IsChecked = true
            };
            var titleBox = new TextBox
            {
                Text = "New Lesson",
                Header = "Title"
            };
            var selectExistingRadio = new RadioButton
            {
                Content = "Select existing Lesson:",
                IsEnabled = lessons.Count > 0
            };
            // Preselecting index 0 means choosing "existing" always has an item when any Lessons
            // exist. With an empty list, the radio and combo stay disabled and the index is -1.
            var existingCombo = new ComboBox
            {
                ItemsSource = lessons,
                DisplayMemberPath = nameof(NorraVio.Models.TeachingLesson.Title),
                SelectedIndex = lessons.Count > 0 ? 0 : -1,
                IsEnabled = lessons.Count > 0
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
            panel.Children.Add(new TextBlock
            {
                Text = "Choose where to add this item.",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(createNewRadio);
            panel.Children.Add(titleBox);
            panel.Children.Add(selectExistingRadio);
            panel.Children.Add(existingCombo);

            var result = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "No Lesson is currently active",
                Content = panel,
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            }.ShowAsync();

            // Cancel, Escape or any other non-primary close lands here, and nothing is changed.
            if (result != ContentDialogResult.Primary)
            {
                ViewModel.StatusText = "Lesson drop canceled. Original item scope preserved.";
                return false;
            }

            // If the existing option is checked but nothing is selected, control falls through to
            // creating a new Lesson.
            if (selectExistingRadio.IsChecked == true && existingCombo.SelectedItem is NorraVio.Models.TeachingLesson selectedLesson)
            {
                ActiveTeachingContextService.SetActiveLesson(selectedLesson.Id);
                ViewModel.StatusText = "ContextDropRecoveryShown=true; DropTargetScope=Lesson; RecoveryAction=SelectExisting; OriginalItemScopePreservedOnCancel=false";
                return true;
            }

            // One timestamp is taken, so CreatedAt and UpdatedAt match exactly on a new row.
            var now = DateTime.UtcNow;
            var lesson = new NorraVio.Models.TeachingLesson
            {
                Id = Guid.NewGuid().ToString("N"),
                ClassroomId = ActiveTeachingContextService.ActiveClassroomId!,
                SequenceId = ActiveTeachingContextService.ActiveSequenceId!,
                Title = string.IsNullOrWhiteSpace(titleBox.Text) ? "New Lesson" : titleBox.Text.Trim(),
                SchoolYear = activeClassroom?.SchoolYear,
                Term = activeClassroom?.Term,
                LengthMinutes = 45,
                CreatedAt = now,
                UpdatedAt = now
            };

            // The row is inserted before it is made active, so the active id always refers to a
            // stored Lesson.
            lessonRepository.Insert(lesson);
            ActiveTeachingContextService.SetActiveLesson(lesson.Id);
            // The status is a semicolon-separated key=value record that includes the new Lesson's
            // id.
            ViewModel.StatusText = $"ContextDropRecoveryShown=true; DropTargetScope=Lesson; RecoveryAction=CreateNew; CreatedTargetId={lesson.Id}; OriginalItemScopePreservedOnCancel=false";
            return true;
        }

        /// <summary>
        /// Same flow as the Lesson guard, one level up: requires an active Classroom, then selects
        /// or creates a Sequence within it.
        /// </summary>
        private async Task<bool> EnsureSequenceDropTargetReadyAsync()
        {
            if (string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
            {
                await ShowMessageDialogAsync(
                    "No Classroom is currently active",
                    "Please select or create a Classroom before adding items to a Sequence.");
                ViewModel.StatusText = "Sequence drop canceled: no Classroom is active.";
                return false;
            }

            var sequenceRepository = App.Services.GetRequiredService<SequenceRepository>();
            var classroomRepository = App.Services.GetRequiredService<ClassroomRepository>();
            var activeClassroom = classroomRepository.GetById(ActiveTeachingContextService.ActiveClassroomId);
            // Only Sequences of the active Classroom are offered.
            var sequences = sequenceRepository.GetByClassroomId(ActiveTeachingContextService.ActiveClassroomId).ToList();

            var createNewRadio = new RadioButton
            {
                Content = "Create new Sequence:",
                IsChecked = true
            };
            var titleBox = new TextBox
            {
                Text = "New Sequence",
                Header = "Title"
            };
            var selectExistingRadio = new RadioButton
            {
                Content = "Select existing Sequence:",
                IsEnabled = sequences.Count > 0
            };
            var existingCombo = new ComboBox
            {
                ItemsSource = sequences,
                DisplayMemberPath = nameof(NorraVio.Models.Sequence.Title),
                SelectedIndex = sequences.Count > 0 ? 0 : -1,
                IsEnabled = sequences.Count > 0
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
            panel.Children.Add(new TextBlock
            {
                Text = "Choose where to add this item.",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(createNewRadio);
            panel.Children.Add(titleBox);
            panel.Children.Add(selectExistingRadio);
            panel.Children.Add(existingCombo);

            var result = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "No Sequence is currently active",
                Content = panel,
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            }.ShowAsync();

            if (result != ContentDialogResult.Primary)
            {
                ViewModel.StatusText = "Sequence drop canceled. Original item scope preserved.";
                return false;
            }

            if (selectExistingRadio.IsChecked == true && existingCombo.SelectedItem is NorraVio.Models.Sequence selectedSequence)
            {
                ActiveTeachingContextService.SetActiveSequence(selectedSequence.Id);
                ViewModel.StatusText = "ContextDropRecoveryShown=true; DropTargetScope=Sequence; RecoveryAction=SelectExisting; OriginalItemScopePreservedOnCancel=false";
                return true;
            }

            var now = DateTime.UtcNow;
            var sequence = new NorraVio.Models.Sequence
            {
                Id = Guid.NewGuid().ToString("N"),
                ClassroomId = ActiveTeachingContextService.ActiveClassroomId!,
                SubjectId = activeClassroom?.SubjectId ?? string.Empty,
                SchoolYear = activeClassroom?.SchoolYear,
                Term = activeClassroom?.Term,
                Title = string.IsNullOrWhiteSpace(titleBox.Text) ? "New Sequence" : titleBox.Text.Trim(),
                SortOrder = sequenceRepository.GetNextSortOrder(
                    activeClassroom?.Id,
                    activeClassroom?.SchoolYear,
                    activeClassroom?.Term),
                Status = PlanStatus.Draft,
                CreatedAt = now,
                UpdatedAt = now
            };

            // As with Lessons, the row is stored before it becomes the active Sequence.
            sequenceRepository.Insert(sequence);
            ActiveTeachingContextService.SetActiveSequence(sequence.Id);
            ViewModel.StatusText = $"ContextDropRecoveryShown=true; DropTargetScope=Sequence; RecoveryAction=CreateNew; CreatedTargetId={sequence.Id}; OriginalItemScopePreservedOnCancel=false";
            return true;
        }

        /// <summary>
        /// Returns true only when the speech pipeline can run now, either already
        /// production-enabled or verified by a probe started from the dialog. Every other exit
        /// returns false.
        /// </summary>
        private async Task<bool> EnsureAudioPipelineReadyAsync()
        {
            PipelineReadinessResult readiness =
                await App.Services.GetRequiredService<IPipelineReadinessService>()
                    .AssessAsync(AiPipelineKind.AudioSpeech, default);

            // Missing assets can't be fixed by a probe. The method files a setup request aimed at
            // the Installation Manager, opens settings and stops.
            if (readiness.State == PipelineReadinessState.MissingAssets)
            {
                App.Services.GetRequiredService<IPipelineSetupRequestService>().Request(
                    new PipelineSetupRequest(
                        AiPipelineKind.AudioSpeech,
                        PipelineSetupDestination.InstallationManager));
                NavigationService.NavigateTo("settings", true);
                ViewModel.StatusText = "Audio/Speech Installation Manager opened. Install or select the missing runtime and speech model to continue.";
                return false;
            }

            var speechStatus = AudioRuntimeProbeService.GetSpeechStatusForCurrentConfiguration();
            // An already enabled speech configuration skips all UI.
            if (speechStatus.ProductionEnabled)
            {
                return true;
            }

            // A ContentDialog needs a XamlRoot. Without one, the failure message goes to the
            // status text instead.
            if (XamlRoot is null)
            {
                ViewModel.StatusText = AudioRuntimeProbeService.GetVerificationFailureMessageForCurrentConfiguration();
                return false;
            }

            // In configure mode the readiness message is shown. Otherwise the speech failure
            // reason is preferred, falling back to the readiness message when that reason is
            // blank.
            bool configurePipeline = readiness.State == PipelineReadinessState.NeedsConfiguration;
            string reason = configurePipeline
                ? readiness.Message
                : string.IsNullOrWhiteSpace(speechStatus.FailureReason)
                    ? readiness.Message
                    : speechStatus.FailureReason!;
            string body = configurePipeline
                ? "This pipeline has not been configured yet. Please configure the pipeline now to use it."
                : "This pipeline has not been verified yet. Please test it to use it.";
            var panel = new StackPanel { Spacing = 8, MinWidth = 420 };
            panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock
            {
                Text = reason,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray),
                TextWrapping = TextWrapping.Wrap
            });
            // Hidden until the primary button is clicked, and collapsed again if the probe fails.
            var busyPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Visibility = Visibility.Collapsed };
            var busyRing = new ProgressRing { IsActive = false, Width = 22, Height = 22 };
            busyPanel.Children.Add(busyRing);
            var busyText = new TextBlock
            {
                Text = "Configuring speech recognition…\nThis may take a moment.",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            busyPanel.Children.Add(busyText);
            panel.Children.Add(busyPanel);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = configurePipeline
                    ? "Configure pipeline"
                    : "Verify pipeline",
                Content = panel,
                PrimaryButtonText = configurePipeline ? "Configure automatically" : "Test",
                SecondaryButtonText = configurePipeline ? "Open Installation Manager" : string.Empty,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            // Captured by the click handler. A successful probe calls Hide(), which makes
            // ShowAsync report None, so this flag is the only way to tell success apart from a
            // cancel.
            bool verificationSucceeded = false;

            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // The deferral keeps the dialog's click from completing until the async probe has
                // finished.
                var deferral = args.GetDeferral();
                try
                {
                    busyPanel.Visibility = Visibility.Visible;
                    busyRing.IsActive = true;
                    // Both buttons are disabled while the probe runs, so it can't be started twice
                    // or interrupted by opening the Installation Manager.
                    dialog.IsPrimaryButtonEnabled = false;
                    dialog.IsSecondaryButtonEnabled = false;
                    dialog.CloseButtonText = "Cancel";

                    // The speech files are configured through the Installation Manager (the
                    // secondary button); this button runs the explicit readiness probe.
                    var verification = await AudioRuntimeProbeService.ProbeAsync();
                    if (verification.Success)
                    {
                        verificationSucceeded = true;
                        // After Hide() the handler returns, and the finally block still completes
                        // the deferral.
                        dialog.Hide();
                        return;
                    }

                    // On failure, the reason is reported and the controls are restored to their
                    // pre-click state.
                    ViewModel.StatusText = verification.FailureReason;
                    busyPanel.Visibility = Visibility.Collapsed;
                    busyRing.IsActive = false;
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.IsSecondaryButtonEnabled = true;
                    dialog.CloseButtonText = "Cancel";
                }
                catch (Exception ex)
                {
                    // Catching here keeps an exception from escaping the async event handler. The
                    // message becomes the status text instead.
                    ViewModel.StatusText = ex.Message;
                    busyPanel.Visibility = Visibility.Collapsed;
                    busyRing.IsActive = false;
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.IsSecondaryButtonEnabled = true;
                    dialog.CloseButtonText = "Cancel";
                }
                finally
                {
                    deferral.Complete();
                }
            };

            ContentDialogResult result;
            try
            {
                // ShowAsync throws InvalidOperationException when the dialog can't be opened, for
                // example while another ContentDialog is already open. The pipeline reason is
                // reported instead.
                result = await dialog.ShowAsync();
            }
            catch (InvalidOperationException)
            {
                ViewModel.StatusText = reason;
                return false;
            }

            // Checked before the result, because a successful probe closes the dialog with a None
            // result.
            if (verificationSucceeded)
            {
                return true;
            }

            // Only reachable in configure mode, where the secondary button is visible. It files
            // the same request as the missing-assets path.
            if (result == ContentDialogResult.Secondary)
            {
                App.Services.GetRequiredService<IPipelineSetupRequestService>().Request(
                    new PipelineSetupRequest(
                        AiPipelineKind.AudioSpeech,
                        PipelineSetupDestination.InstallationManager));
                NavigationService.NavigateTo("settings", true);
                ViewModel.StatusText = "Audio/Speech Installation Manager opened.";
                return false;
            }

            // Cancel or Escape. No probe succeeded.
            if (result != ContentDialogResult.Primary)
            {
                ViewModel.StatusText = "Audio processing canceled. Speech pipeline was not verified.";
                return false;
            }

            // Reached when Primary was clicked but the probe failed or threw. The handler has
            // already written the reason to the status text.
            return false;
        }
    }
}
