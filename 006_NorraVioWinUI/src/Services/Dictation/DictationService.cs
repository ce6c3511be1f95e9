/*
 * Handles one dictation at a time. StartRecordingAsync opens the microphone and records to a fresh
 * WAV file. StopAndTranscribeAsync stops the recording, sends the file to the transcription engine
 * as a single chunk and returns the trimmed text, while CancelAsync throws the recording away. A
 * one-slot semaphore serialises these calls, and the state moves from Ready to Recording to
 * Transcribing and back to Ready, raising StateChanged on each real change.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace NorraVio.WinUI.Services.Dictation;

/// <summary>
/// Records the microphone to a WAV file in the dictation folder and hands it to the local audio
/// transcription engine. The recording is deleted once it has been transcribed or cancelled.
/// </summary>
public sealed class DictationService : IDictationService
{
    private readonly IAudioTranscriptionEngine _transcriptionEngine;
    /// <summary>
    /// Guards the capture fields and _state. Every public operation waits on it first, so a stop or
    /// cancel cannot overlap a start.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MediaCapture? _capture;
    private LowLagMediaRecording? _recording;
    private string? _recordingPath;
    private DateTime _recordingStartedUtc;
    private DictationState _state;

    public DictationService(IAudioTranscriptionEngine transcriptionEngine)
    {
        _transcriptionEngine = transcriptionEngine;
        // Unavailable is set only here; no method enters or leaves it later, which is why the
        // cleanup paths check for it before resetting to Ready.
        _state = OperatingSystem.IsWindows() ? DictationState.Ready : DictationState.Unavailable;
    }

    public DictationState State => _state;
    public bool IsAvailable => _state != DictationState.Unavailable;

    public event EventHandler<DictationStateChangedEventArgs>? StateChanged;

    public async Task StartRecordingAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A start while recording or transcribing is ignored, so the running capture is not
            // restarted.
            if (_state != DictationState.Ready)
            {
                return;
            }

            Directory.CreateDirectory(ApplicationDataPaths.DictationDirectory);
            _recordingPath = Path.Combine(ApplicationDataPaths.DictationDirectory, $"dictation-{Guid.NewGuid():N}.wav");
            // The empty file has to exist first because StorageFile.GetFileFromPathAsync opens
            // only existing files.
            File.WriteAllBytes(_recordingPath, []);
            var capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio });
            var file = await StorageFile.GetFileFromPathAsync(_recordingPath);
            var recording = await capture.PrepareLowLagRecordToStorageFileAsync(MediaEncodingProfile.CreateWav(AudioEncodingQuality.Medium), file);
            await recording.StartAsync();
            // The fields are set only once recording has started, so State never reports Recording
            // for a capture that was only partly set up.
            _capture = capture;
            _recording = recording;
            _recordingStartedUtc = DateTime.UtcNow;
            SetState(DictationState.Recording);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // Only access and COM errors are translated here. The partial WAV file is removed and
            // the state stays Ready, because it was never changed.
            ReleaseCapture();
            DeleteRecording();
            throw new InvalidOperationException("The microphone could not be started. Check the microphone permission in Windows settings.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string> StopAndTranscribeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // With nothing recording the method returns an empty string, and the finally block
            // still clears any leftover path and resets to Ready.
            if (_state != DictationState.Recording || _recording is null || _recordingPath is null)
            {
                return string.Empty;
            }

            await _recording.StopAsync();
            await _recording.FinishAsync();
            // Duration is wall-clock time since the start. For example, starting at 10:00:00 and
            // stopping at 10:00:12.5 gives 12.5 s as the chunk's end time.
            var duration = DateTime.UtcNow - _recordingStartedUtc;
            ReleaseCapture();
            SetState(DictationState.Transcribing);
            var transcript = await _transcriptionEngine.TranscribeAsync(new AudioTranscriptionRequest
            {
                AttemptId = Guid.NewGuid().ToString("N"),
                Chunk = new AudioChunk { TempAudioPath = _recordingPath, SourceEndTime = duration },
                SourceFileName = Path.GetFileName(_recordingPath),
                ChunkCount = 1,
                IsTeacherSideContextMaterial = false,
                TextInstruction = "Transcribe the dictated text only."
            }, cancellationToken);
            if (!transcript.Success)
            {
                throw new InvalidOperationException(transcript.ErrorMessage ?? "The dictation could not be transcribed.");
            }

            return transcript.TranscriptText.Trim();
        }
        finally
        {
            // The WAV file is deleted and the state returns to Ready whether transcription
            // succeeded, failed or was cancelled, so the service never stays in Transcribing.
            DeleteRecording();
            if (_state != DictationState.Unavailable)
            {
                SetState(DictationState.Ready);
            }

            _gate.Release();
        }
    }

    public async Task CancelAsync()
    {
        // There is no token here, so a cancel always waits for a running start or a running
        // transcription to finish first.
        await _gate.WaitAsync();
        try
        {
            if (_recording is not null)
            {
                await _recording.StopAsync();
                await _recording.FinishAsync();
            }

            ReleaseCapture();
            DeleteRecording();
            if (_state != DictationState.Unavailable)
            {
                SetState(DictationState.Ready);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ReleaseCapture()
    {
        _recording = null;
        _capture?.Dispose();
        _capture = null;
    }

    private void DeleteRecording()
    {
        if (_recordingPath is not null && File.Exists(_recordingPath))
        {
            File.Delete(_recordingPath);
        }

        _recordingPath = null;
    }

    /// <summary>
    /// Raises StateChanged only on an actual change. It raises it synchronously, and every caller
    /// runs while holding the gate.
    /// </summary>
    private void SetState(DictationState state)
    {
        if (_state == state)
        {
            return;
        }

        _state = state;
        StateChanged?.Invoke(this, new DictationStateChangedEventArgs(state));
    }
}
