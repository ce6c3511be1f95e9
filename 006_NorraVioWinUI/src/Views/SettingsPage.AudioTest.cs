/*
 * Runs a local audio runtime test and lets the user pick a model library folder from the settings
 * page, and declares record types for detected model, vision file and pairing details. The audio
 * test disables its button while it awaits the view model's test, then refreshes the pipeline
 * cards. On failure it stores the probe in the shared failedAudioProbe field and shows a dialog
 * whose primary button reruns the test without closing. The button's earlier state is put back
 * when the handler exits.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    private sealed record DetectedLlmModel(
        string FilePath,
        string FileName,
        string SizeText,
        string SizeHint,
        string QuantHint,
        string SuggestedProfile);

    private sealed record DetectedVisionFile(
        string FilePath,
        string FileName,
        string SizeText,
        string FamilyHint,
        string SizeHint,
        string QuantHint,
        bool IsProjectorCandidate);

    private sealed record VisionPairingDisplay(
        string State,
        bool IsLikelyMatch,
        string TeacherMessage);

    private async void OnAudioRuntimeTestClick(object sender, RoutedEventArgs args)
    {
        // The button's earlier state is saved so the finally block can restore it, whether the
        // test passes, fails or throws.
        var priorEnabled = AudioRuntimeTestButton.IsEnabled;
        var priorText = AudioRuntimeTestButton.Content;
        AudioRuntimeTestButton.IsEnabled = false;
        AudioRuntimeTestButton.Content = "Testing...";
        try
        {
            var result = await ViewModel.TestAudioRuntimeAsync();
            ViewModel.RefreshAiPipelineCards();

            // A null result counts as a failure, as does a supported runtime whose synthetic probe
            // was not accepted.
            if (result?.AudioSupported == true && result.SyntheticProbeAccepted)
            {
                if (audioTestStatus is not null)
                {
                    audioTestStatus.Text = "Pipeline verified. Audio transcription is ready.";
                }

                AudioRuntimeTestButton.Content = "Verify";
                AudioRuntimeTestButton.IsEnabled = true;
                return;
            }

            // A null result is replaced with a built failure probe, so the dialog text always has
            // a category, reason and message to show.
            failedAudioProbe = result ?? new AudioRuntimeProbeResult
            {
                FailureCategory = "audio-runtime-test-no-result",
                FailureReason = "The local runtime test did not return a result.",
                UserMessage = "The Audio/Speech pipeline could not be verified."
            };

            var dialog = new ContentDialog
            {
                Title = "Audio/Speech not ready",
                Content = BuildAudioRuntimeFailureText(failedAudioProbe),
                CloseButtonText = "Close"
            };
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                args.Cancel = true;
                // The deferral holds the click open until the awaited retry ends, so the dialog
                // cannot act on it while the test is still running.
                var deferral = args.GetDeferral();
                try
                {
                    var retry = await ViewModel.TestAudioRuntimeAsync();
                    ViewModel.RefreshAiPipelineCards();

                    if (retry is not null && retry.AudioSupported && retry.SyntheticProbeAccepted)
                    {
                        if (audioTestStatus is not null)
                        {
                            audioTestStatus.Text = "Pipeline verified. Audio transcription is ready.";
                        }

                        // Cancel above stops the button from closing the dialog, so a passing retry
                        // has to hide it here.
                        dialog.Hide();
                    }
                    else
                    {
                        failedAudioProbe = retry ?? new AudioRuntimeProbeResult
                        {
                            FailureCategory = "audio-runtime-test-no-result",
                            FailureReason = "The local runtime test did not return a result.",
                            UserMessage = "The Audio/Speech pipeline could not be verified."
                        };
                        // A failed retry keeps the dialog open and shows the latest failure text.
                        dialog.Content = BuildAudioRuntimeFailureText(failedAudioProbe);
                    }
                }
                finally
                {
                    // The deferral is completed even if the retry throws, so the dialog is not
                    // left waiting on the click.
                    deferral.Complete();
                }
            };
            dialog.PrimaryButtonText = "Open setup folder";

            // This await lasts until the dialog closes, so the button stays disabled for as long
            // as the dialog is open.
            await dialog.ShowAsync();
        }
        finally
        {
            AudioRuntimeTestButton.IsEnabled = priorEnabled;
            AudioRuntimeTestButton.Content = priorText;
        }
    }

    private async void OnPickModelFolderClick(object sender, RoutedEventArgs args)
    {
        // A null path leaves the model library folder unchanged.
        var path = await PickFolderAsync();
        if (path is not null)
        {
            await ViewModel.SetModelLibraryFolderAsync(path);
        }
    }
}
