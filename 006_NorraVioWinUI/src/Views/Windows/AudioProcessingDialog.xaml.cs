/*
 * Runs one processing callback supplied by the caller and keeps the window open while it works.
 * ShowForProcessingAsync stores the callback, shows the window and returns a task that the window
 * completes itself. Process probes the file for its duration, builds a request covering the whole
 * file, then awaits the callback with a status reporter and a cancellation token. _processing also
 * serves as the busy flag: while it is set, Cancel stops the run, and otherwise Cancel closes the
 * window.
 */
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;

namespace NorraVio.WinUI.Views.Windows;

/// <summary>
/// Collects the transcription options for one teacher-side recording and runs the caller's
/// processing while staying open to show its progress. The whole recording is sent as one segment.
/// The task completes with the request once processing succeeded, or with null when the window is
/// closed first; Cancel during processing cancels the caller's token.
/// </summary>
public sealed partial class AudioProcessingDialog : Window
{
    private readonly string _itemId;
    private readonly string _filePath;
    private readonly string _displayName;
    /// <summary>
    /// A successful run and the Closed handler both complete this, and whichever comes first wins.
    /// On success TrySetResult(request) runs before Close, so the later TrySetResult(null) from
    /// Closed does nothing.
    /// </summary>
    private readonly TaskCompletionSource<AudioProcessingDialogResult?> _completion = new();
    private Func<AudioProcessingDialogResult, Action<string>, CancellationToken, Task<bool>>? _process;
    private CancellationTokenSource? _processing;
    /// <summary>
    /// Once Closed sets this, the finally block and ReportStatus skip their updates to the window's
    /// controls.
    /// </summary>
    private bool _closed;

    public AudioProcessingDialog(string itemId, string filePath, string displayName, Window? owner)
    {
        InitializeComponent();
        _itemId = itemId;
        _filePath = filePath;
        _displayName = displayName;
        Title = $"Process audio - {displayName}";
        FileNameText.Text = displayName;
        if (owner is not null)
        {
            // Closing the owner goes through the Closed handler, which cancels any running process
            // and completes the task with null.
            owner.Closed += (_, _) => Close();
        }

        Closed += (_, _) =>
        {
            _closed = true;
            _processing?.Cancel();
            _completion.TrySetResult(null);
        };
    }

    public Task<AudioProcessingDialogResult?> ShowForProcessingAsync(
        Func<AudioProcessingDialogResult, Action<string>, CancellationToken, Task<bool>> process)
    {
        _process = process;
        Activate();
        return _completion.Task;
    }

    private async void Process_Click(object sender, RoutedEventArgs e)
    {
        // A null _process means ShowForProcessingAsync was never called. A non-null _processing
        // means a run is already active, so a second click is ignored.
        if (_process is null || _processing is not null)
        {
            return;
        }

        ProcessButton.IsEnabled = false;
        _processing = new CancellationTokenSource();
        // The probe and the request use the same attempt id.
        var attemptId = Guid.NewGuid().ToString("N");
        try
        {
            StatusText.Text = "Reading audio...";
            var probe = await new AudioProbeService().ProbeAsync(_filePath, attemptId, _processing.Token);
            // A failed probe, an unknown duration or a duration of zero or less stops before the
            // callback runs. The finally block re-enables the button so the user can retry.
            if (!probe.Success || probe.Duration is not TimeSpan duration || duration <= TimeSpan.Zero)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(probe.Message) ? "The audio file could not be read." : probe.Message;
                return;
            }

            var request = new AudioProcessingDialogResult
            {
                AttemptId = attemptId,
                Options = new AudioTranscriptionOptions
                {
                    Language = string.IsNullOrWhiteSpace(LanguageBox.Text) ? "Auto-detect" : LanguageBox.Text.Trim(),
                    IncludeTimecodes = IncludeTimecodesBox.IsChecked == true
                },
                Segments =
                [
                    new AudioSegmentSelection
                    {
                        // The single segment spans from zero to the probed duration; for example,
                        // audio of 3:20 gives a StartTime of 0 and an EndTime of 3:20.
                        Index = 0,
                        ContextItemId = _itemId,
                        DisplayName = _displayName,
                        StartTime = TimeSpan.Zero,
                        EndTime = duration
                    }
                ]
            };

            // When the callback returns false, the window stays open with the last reported status
            // and the button is re-enabled.
            if (await _process(request, ReportStatus, _processing.Token))
            {
                _completion.TrySetResult(request);
                Close();
            }
        }
        catch (OperationCanceledException) when (!_closed)
        {
            // Only a cancellation from the Cancel button reaches this message. A cancellation
            // caused by closing the window falls to the next catch, which leaves the controls
            // alone.
            StatusText.Text = "Audio processing canceled.";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clearing _processing lets Cancel_Click close the window again and lets a new run
            // start.
            _processing?.Dispose();
            _processing = null;
            if (!_closed)
            {
                ProcessButton.IsEnabled = true;
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_processing is not null)
        {
            // During a run, Cancel only requests cancellation; the window stays open and shows the
            // cancel message.
            _processing.Cancel();
            return;
        }

        Close();
    }

    /// <summary>
    /// Status updates are queued to the window's dispatcher. _closed is checked inside the queued
    /// action, so a close that happens after queueing but before the action runs is still honoured.
    /// </summary>
    private void ReportStatus(string status) => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_closed)
        {
            StatusText.Text = status;
        }
    });
}
