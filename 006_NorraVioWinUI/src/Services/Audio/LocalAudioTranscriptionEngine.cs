/*
 * Transcribes one prepared audio chunk by running it through a series of checks and then handing
 * it to a sender that drives a local transcription runtime. TranscribeAsync builds per-chunk
 * provider options and starts a transcript that already carries a review warning. It returns early
 * with Success=false if the chunk file is missing, if the runtime probe for the current
 * configuration is not verified, or if the sender does not support the probed request shape. Only
 * after all three checks pass does it build a send request, mostly from probe values, and copy the
 * result's duration, diagnostics and warnings into the transcript. These failures are reported
 * through the returned transcript rather than thrown.
 */
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Audio;

/// <summary>
/// Both public paths, success and failure, return an AudioChunkTranscript, so callers inspect
/// Success and ErrorMessage instead of catching exceptions for these cases.
/// </summary>
public class LocalAudioTranscriptionEngine : IAudioTranscriptionEngine
{
    /// <summary>
    /// Chosen by ResolveAudioUnavailableMessage when the capability source mentions "disabled" or
    /// "missing"; the next constant covers every other source.
    /// </summary>
    private const string AudioCapabilityUnavailableMessage = "Audio transcription is not configured yet. Please configure an audio-capable local model in Settings.";
    private const string AudioProviderUnsupportedMessage = "The selected eldeNor provider/model does not currently support audio transcription.";
    private readonly IAiProvider _aiProvider;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly AiProviderCapabilityService _capabilityService;
    private readonly ILocalAudioRuntimeProbeService _audioRuntimeProbeService;
    private readonly ILocalAudioTranscriptionSender _audioTranscriptionSender;

    /// <summary>
    /// Stores the injected dependencies as given, with no null checks.
    /// </summary>
    public LocalAudioTranscriptionEngine(
        IAiProvider aiProvider,
        AiProviderOptionsFactory optionsFactory,
        AiProviderCapabilityService capabilityService,
        ILocalAudioRuntimeProbeService audioRuntimeProbeService,
        ILocalAudioTranscriptionSender audioTranscriptionSender)
    {
        _aiProvider = aiProvider;
        _optionsFactory = optionsFactory;
        _capabilityService = capabilityService;
        _audioRuntimeProbeService = audioRuntimeProbeService;
        _audioTranscriptionSender = audioTranscriptionSender;
    }

    public async Task<AudioChunkTranscript> TranscribeAsync(AudioTranscriptionRequest request, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before options are built or any file is touched.
        cancellationToken.ThrowIfCancellationRequested();
        // A null chunk is replaced by a default AudioChunk so later property reads do not
        // dereference null; its path still has to pass the file check below.
        var chunk = request.Chunk ?? new AudioChunk();
        // The chunk index is passed 1-based and the count is clamped to at least 1, so ChunkIndex
        // 0 with ChunkCount 0 becomes chunk 1 of 1.
        var options = _optionsFactory.CreateForTeacherContextAudioTranscription(
            request.SourceContextItemId,
            chunk.ChunkIndex + 1,
            Math.Max(1, request.ChunkCount),
            chunk.SourceStartTime,
            chunk.SourceEndTime,
            request.Language,
            request.IncludeTimecodes);
        // Seeding the transcript with the options' diagnostic id lets early failures share the id
        // that later becomes the send request's RequestId.
        var transcript = CreateBaseTranscript(chunk, options.AudioDiagnosticRequestId);
        // This is the same list as transcript.Warnings, so diagnostics added here appear on the
        // returned transcript.
        var warnings = transcript.Warnings;

        // The file check runs before the runtime probe, so a missing chunk never triggers a
        // runtime verification or trace entry.
        if (string.IsNullOrWhiteSpace(chunk.TempAudioPath) || !File.Exists(chunk.TempAudioPath))
        {
            transcript.Success = false;
            transcript.ErrorMessage = "Prepared audio chunk file was not found.";
            warnings.Add(BuildMetadataSafeDiagnostic(options, chunk, "audioChunkFileFound=false"));
            return transcript;
        }

        // The probe returned here supplies the endpoint, request shape and runtime paths used for
        // the rest of the method.
        if (!_audioRuntimeProbeService.TryGetVerifiedResultForCurrentConfiguration(out var probe))
        {
            transcript.Success = false;
            transcript.ErrorMessage = _audioRuntimeProbeService.GetVerificationFailureMessageForCurrentConfiguration();
            // The attempt id is appended only when it is non-blank and the probe message does not
            // already contain "Attempt id:" (case-insensitive), which prevents it from appearing
            // twice.
            if (!string.IsNullOrWhiteSpace(request.AttemptId) && !transcript.ErrorMessage.Contains("Attempt id:", StringComparison.OrdinalIgnoreCase))
            {
                transcript.ErrorMessage += " Attempt id: " + request.AttemptId;
            }

            // The failure trace records the final message, including any appended attempt id.
            await AudioProcessTraceLogger.TraceAsync(request.AttemptId, "audio-runtime-check-complete", new Dictionary<string, string>
            {
                ["verified"] = "false",
                ["message"] = transcript.ErrorMessage
            }, cancellationToken);
            // The status tokens state that the probe failed and that no audio was sent.
            warnings.Add(BuildMetadataSafeDiagnostic(options, chunk, "audioRuntimeProbeVerified=false; productionAudioNotSent=true"));
            return transcript;
        }

        await AudioProcessTraceLogger.TraceAsync(request.AttemptId, "audio-runtime-check-complete", new Dictionary<string, string>
        {
            ["verified"] = "true",
            ["endpoint"] = probe.EndpointChecked,
            ["requestShape"] = probe.SupportedRequestShape.ToString(),
            ["syntheticProbeAccepted"] = probe.SyntheticProbeAccepted.ToString()
        }, cancellationToken);

        // A verified probe is not enough on its own; the sender must also handle the specific
        // request shape the probe reported.
        if (!_audioTranscriptionSender.Supports(probe.SupportedRequestShape))
        {
            transcript.Success = false;
            transcript.ErrorMessage = "Production audio transcription is not available for this request shape.";
            warnings.Add(BuildMetadataSafeDiagnostic(
                options,
                chunk,
                $"audioRuntimeProbeVerified=true; productionSenderSupportsShape=false; audioProbeDiagnosticsId={probe.DiagnosticsId}; audioProbeRequestShape={probe.SupportedRequestShape}"));
            return transcript;
        }

        // For the WhisperCppCliTranscription shape, the executable and model paths come from the
        // probe's Whisper fields; any other shape uses the probe's llama mtmd CLI path and audio
        // model path. Chunk index and count are again made 1-based and clamped, matching the
        // options.
        var sendResult = await _audioTranscriptionSender.SendAsync(new AudioTranscriptionSendRequest
        {
            AttemptId = request.AttemptId,
            RequestId = options.AudioDiagnosticRequestId,
            ChunkPath = chunk.TempAudioPath,
            SourceContextItemId = request.SourceContextItemId,
            SourceFileName = request.SourceFileName,
            ChunkIndex = chunk.ChunkIndex + 1,
            ChunkCount = Math.Max(1, request.ChunkCount),
            SourceStartTime = chunk.SourceStartTime,
            SourceEndTime = chunk.SourceEndTime,
            Language = request.Language,
            IncludeTimecodes = request.IncludeTimecodes,
            Prompt = "Do not summarize, translate, evaluate, grade, identify speakers, or infer student progress.",
            Endpoint = probe.EndpointChecked,
            RequestShape = probe.SupportedRequestShape,
            ModelFileName = Path.GetFileName(options.AudioModelPath),
            CliExecutablePath = probe.SupportedRequestShape == AudioRuntimeRequestShape.WhisperCppCliTranscription ? probe.WhisperExecutablePath : probe.LlamaMtmdCliPath,
            ModelPath = probe.SupportedRequestShape == AudioRuntimeRequestShape.WhisperCppCliTranscription ? probe.WhisperModelPath : probe.AudioModelPath,
            MmprojPath = probe.AudioAdapterPath,
            ContextSize = probe.AudioContextSize,
            MaxOutputTokens = probe.AudioMaxOutputTokens,
            Temperature = probe.AudioTemperature,
            SyntheticShapeId = probe.SuccessfulSyntheticShapeId,
            InputAudioFormat = probe.InputAudioFormat,
            CliFitMode = probe.LlamaMtmdCliFitMode,
            CliFitArguments = probe.LlamaMtmdCliFitArguments,
            TranslateToEnglish = probe.WhisperTranslateToEnglish,
            Threads = probe.WhisperThreads,
            GpuMode = probe.WhisperGpuMode,
            WhisperProbeVariantId = probe.WhisperVerifiedProbeVariant,
            WhisperForceNoGpu = probe.WhisperVerifiedNoGpuFlag,
            Timeout = options.Timeout,
            IsTeacherSideContextMaterial = request.IsTeacherSideContextMaterial
        }, cancellationToken);

        // Provider comes from the probe, while Model is just the file name of the options' model
        // path, so no directory is exposed.
        transcript.Provider = probe.Provider;
        transcript.Model = Path.GetFileName(options.AudioModelPath);
        // A negative DurationMs from the sender is clamped to a zero duration.
        transcript.Duration = TimeSpan.FromMilliseconds(Math.Max(0, sendResult.DurationMs));
        transcript.DiagnosticsId = sendResult.DiagnosticsId;
        // Sender warnings follow the base review warning, which stays first.
        transcript.Warnings.AddRange(sendResult.Warnings);
        if (!string.IsNullOrWhiteSpace(sendResult.MetadataSafeDetails))
        {
            // Sender details are kept only when non-blank and are prefixed so they can be told
            // apart from plain warnings.
            transcript.Warnings.Add("AudioTranscriptionDiagnostics=" + sendResult.MetadataSafeDetails);
        }

        if (!sendResult.Success)
        {
            transcript.Success = false;
            transcript.ErrorMessage = sendResult.ErrorMessage;
            // For ChunkIndex 2 and ChunkCount 5, this adds "Audio chunk 3/5 failed: " followed by
            // the sender's message.
            transcript.Warnings.Add($"Audio chunk {chunk.ChunkIndex + 1}/{Math.Max(1, request.ChunkCount)} failed: {sendResult.ErrorMessage}");
            return transcript;
        }

        transcript.Success = true;
        // Leading and trailing whitespace from the runtime output is removed before the text is
        // stored.
        transcript.TranscriptText = sendResult.TranscriptText.Trim();
        return transcript;
    }

    /// <summary>
    /// Each transcript starts with the teacher-review warning as its only entry, and Success is
    /// left for the caller to set.
    /// </summary>
    private static AudioChunkTranscript CreateBaseTranscript(AudioChunk chunk, string diagnosticsId)
    {
        return new AudioChunkTranscript
        {
            Chunk = chunk,
            DiagnosticsId = diagnosticsId,
            Warnings = ["AI-generated audio transcript - teacher review required."]
        };
    }

    /// <summary>
    /// Packages a fixed system prompt, the built user prompt and a single audio attachment pointing
    /// at the chunk's temp file, with output capped at 1024 tokens.
    /// </summary>
    private static PromptPackage BuildPromptPackage(AudioTranscriptionRequest request, AudioChunk chunk)
    {
        return new PromptPackage
        {
            SystemPrompt = "You are transcribing a short classroom audio segment. Transcribe only clearly audible speech. Do not invent inaudible words. Mark unclear passages as [unclear]. Preserve the language of the audio unless a translation was explicitly requested.",
            UserPrompt = BuildUserPrompt(request, chunk),
            FullPromptPreview = "Audio transcription prompt metadata only; audio bytes are carried as an attachment when the local runtime supports audio.",
            MaxOutputTokens = 1024,
            ContainsStudentData = false,
            ContainsExternalContext = true,
            Attachments =
            [
                new AiInputAttachment
                {
                    // The attachment is always labeled audio/wav whatever the file holds, and is
                    // marked as requiring teacher review.
                    Kind = AiInputAttachmentKind.Audio,
                    FilePath = chunk.TempAudioPath,
                    MimeType = "audio/wav",
                    DisplayName = Path.GetFileName(chunk.TempAudioPath),
                    ContainsStudentData = false,
                    RequiresTeacherReview = true
                }
            ]
        };
    }

    /// <summary>
    /// Writes one labeled line per field, such as "Chunk index: 1/1" for the first chunk of a
    /// single-chunk request, then adds a trimmed TextInstruction only if it is non-blank.
    /// </summary>
    private static string BuildUserPrompt(AudioTranscriptionRequest request, AudioChunk chunk)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Task: transcribe teacher-side Context Manager audio material.");
        builder.AppendLine($"Source file name: {request.SourceFileName}");
        builder.AppendLine($"Chunk index: {chunk.ChunkIndex + 1}/{Math.Max(1, request.ChunkCount)}");
        builder.AppendLine($"Source time range: {chunk.TimeRangeText}");
        builder.AppendLine($"Requested language: {request.Language}");
        builder.AppendLine($"Include timecodes: {request.IncludeTimecodes}");
        builder.AppendLine("Output plain transcript only unless errors or warnings are necessary.");
        if (!string.IsNullOrWhiteSpace(request.TextInstruction))
        {
            builder.AppendLine(request.TextInstruction.Trim());
        }

        // The final Trim removes the trailing newline left by the last AppendLine.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Matches on case-insensitive substrings of the capability source, so any value containing
    /// "disabled" or "missing" gets the configuration message.
    /// </summary>
    private static string ResolveAudioUnavailableMessage(AiProviderOptions options)
    {
        if (options.AudioTranscriptionCapabilitySource.Contains("disabled", StringComparison.OrdinalIgnoreCase)
            || options.AudioTranscriptionCapabilitySource.Contains("missing", StringComparison.OrdinalIgnoreCase))
        {
            return AudioCapabilityUnavailableMessage;
        }

        return AudioProviderUnsupportedMessage;
    }

    /// <summary>
    /// Builds a semicolon-separated key=value line from options and file metadata only; the fixed
    /// flags at the end record that no audio bytes, base64 or transcript text were included.
    /// </summary>
    private static string BuildMetadataSafeDiagnostic(AiProviderOptions options, AudioChunk chunk, string status)
    {
        // The size is read again here because the file may be absent, and the result is written as
        // "unknown" when it is.
        long? chunkSize = TryGetFileSizeBytes(chunk.TempAudioPath);
        return $"AudioDiagnosticRequestId={options.AudioDiagnosticRequestId}; {status}; modality=audio; " +
               $"sourceContextItemId={options.AudioSourceContextItemId}; chunkIndex={options.AudioChunkIndex}; " +
               $"chunkCount={options.AudioChunkCount}; chunkTimeRange={chunk.TimeRangeText}; " +
               $"chunkFileName={Path.GetFileName(chunk.TempAudioPath)}; chunkSizeBytes={(chunkSize.HasValue ? chunkSize.Value.ToString() : "unknown")}; " +
               $"contextSize={options.AudioContextSize}; maxOutputTokens={options.AudioMaxOutputTokens}; " +
               $"audioCapabilitySource={options.AudioTranscriptionCapabilitySource}; audioBinaryLogged=false; audioBase64Logged=false; " +
               $"transcriptLogged=false; containsStudentData=false";
    }

    /// <summary>
    /// Returns null for a missing file or for IO, access or argument errors such as a null or
    /// malformed path; any other exception type propagates.
    /// </summary>
    private static long? TryGetFileSizeBytes(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// Passes all dependencies to the base constructor unchanged and overrides nothing, so it behaves
/// exactly like the base engine.
/// </summary>
public sealed class Gemma4AudioTranscriptionEngine : LocalAudioTranscriptionEngine
{
    public Gemma4AudioTranscriptionEngine(
        IAiProvider aiProvider,
        AiProviderOptionsFactory optionsFactory,
        AiProviderCapabilityService capabilityService,
        ILocalAudioRuntimeProbeService audioRuntimeProbeService,
        ILocalAudioTranscriptionSender audioTranscriptionSender)
        : base(aiProvider, optionsFactory, capabilityService, audioRuntimeProbeService, audioTranscriptionSender)
    {
    }
}
