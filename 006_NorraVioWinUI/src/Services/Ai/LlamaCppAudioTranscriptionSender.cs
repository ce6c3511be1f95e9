using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Sends one audio chunk to the local transcription engine named by the request shape; the
/// whisper.cpp CLI is the shape this build transcribes with.
/// </summary>
public sealed class LlamaCppAudioTranscriptionSender : ILocalAudioTranscriptionSender
{
    private readonly IWhisperCppCliAudioRunner _whisperRunner;

    public LlamaCppAudioTranscriptionSender(IWhisperCppCliAudioRunner whisperRunner)
    {
        _whisperRunner = whisperRunner;
    }

    public bool Supports(AudioRuntimeRequestShape requestShape)
        => requestShape == AudioRuntimeRequestShape.WhisperCppCliTranscription;

    public async Task<AudioTranscriptionSendResult> SendAsync(AudioTranscriptionSendRequest request, CancellationToken cancellationToken = default)
    {
        // Unsupported shapes come back as a failed result (Success stays false) rather than an
        // exception, so callers always get a result carrying the request id.
        if (!Supports(request.RequestShape))
        {
            return new AudioTranscriptionSendResult
            {
                RequestShape = request.RequestShape,
                ErrorMessage = "This audio request shape is not supported by the local transcription engine.",
                DiagnosticsId = request.RequestId
            };
        }

        var run = await _whisperRunner.RunAsync(new WhisperCppCliAudioRequest
        {
            AttemptId = request.AttemptId,
            DiagnosticsId = request.RequestId,
            ExecutablePath = request.CliExecutablePath,
            ModelPath = request.ModelPath,
            AudioPath = request.ChunkPath,
            Language = request.Language,
            TranslateToEnglish = request.TranslateToEnglish,
            Threads = request.Threads,
            Timeout = request.Timeout,
            GpuMode = request.GpuMode,
            ForceNoGpu = request.WhisperForceNoGpu,
            ProbeVariantId = request.WhisperProbeVariantId,
            ChunkIndex = request.ChunkIndex,
            ChunkCount = request.ChunkCount
        }, cancellationToken);
        // RuntimeAcceptedAudio only needs a clean exit, while ResponseLookedLikeTranscription also
        // needs success and non-empty text. An accepted empty transcript therefore reports true
        // and false.
        return new AudioTranscriptionSendResult
        {
            Success = run.Success,
            RequestShape = request.RequestShape,
            RuntimeAcceptedAudio = run.ProcessExited && run.ExitCode == 0,
            ResponseLookedLikeTranscription = run.Success && run.TranscriptText.Length > 0,
            TranscriptText = run.TranscriptText,
            ErrorMessage = run.Success ? string.Empty : run.FailureReason,
            Endpoint = "whisper-cli",
            DiagnosticsId = request.RequestId,
            MetadataSafeDetails = run.MetadataSafeDetails,
            DurationMs = run.DurationMs
        };
    }
}
