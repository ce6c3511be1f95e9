/*
 * Runs one teacher-side audio transcription from validation to merged result. ProcessAsync rejects
 * bad input and then holds a speech-transcription workload from the orchestrator for the rest of
 * the call. With the workload held, it probes metadata, splits the chosen segments into chunks,
 * transcribes the chunks one after another and hands all chunk results to TranscriptMergerService.
 * Each stage reports progress through the optional reportStatus callback and writes trace events
 * keyed by one attempt id, so a run can be followed across services. If every chunk fails the
 * method throws; if only some fail, the result carries an incompleteness warning.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.Services.Audio;

public sealed class TeacherContextAudioTranscriptionService
{
    private readonly AudioProbeService _probeService;
    private readonly AudioChunkingService _chunkingService;
    private readonly IAudioTranscriptionEngine _transcriptionEngine;
    private readonly TranscriptMergerService _transcriptMerger;
    private readonly IEldeNorWorkloadOrchestrator _workloadOrchestrator;

    public TeacherContextAudioTranscriptionService(
        AudioProbeService probeService,
        AudioChunkingService chunkingService,
        IAudioTranscriptionEngine transcriptionEngine,
        TranscriptMergerService transcriptMerger,
        IEldeNorWorkloadOrchestrator workloadOrchestrator)
    {
        _probeService = probeService;
        _chunkingService = chunkingService;
        _transcriptionEngine = transcriptionEngine;
        _transcriptMerger = transcriptMerger;
        _workloadOrchestrator = workloadOrchestrator;
    }

    /// <summary>
    /// Throws InvalidOperationException for each rejected input, a failed probe, zero chunks or all
    /// chunks failing; partial chunk failure still returns a result. The same attemptId is passed
    /// to the probe, chunking and engine calls and to every trace, tying them to one run.
    /// </summary>
    public async Task<AudioTranscriptResult> ProcessAsync(
        string? sourceContextItemId,
        string sourceFilePath,
        string sourceDisplayName,
        AudioProcessingDialogResult request,
        Action<string>? reportStatus = null,
        CancellationToken cancellationToken = default)
    {
        // A blank AttemptId from the dialog gets a fresh id in Guid "N" format (32 hex digits, no
        // hyphens), so traces always have a non-empty key.
        var attemptId = string.IsNullOrWhiteSpace(request.AttemptId)
            ? Guid.NewGuid().ToString("N")
            : request.AttemptId;

        if (!AudioFileSupport.IsSupportedAudioFile(sourceFilePath))
        {
            throw new InvalidOperationException("Unsupported audio format.");
        }

        // A null or blank context item id is rejected here, so later code can pass it to the
        // transcription request and the merger as a real value.
        if (string.IsNullOrWhiteSpace(sourceContextItemId))
        {
            throw new InvalidOperationException(
                "This audio item cannot be processed in the teacher Context Manager. " +
                "Student audio belongs to Evaluation and is not supported yet.");
        }

        if (request.Segments.Count == 0)
        {
            throw new InvalidOperationException("Select at least one audio segment before processing.");
        }

        // Speech transcription is the only option checked, so with it off there is nothing to run.
        if (!request.Options.TranscribeSpeech)
        {
            throw new InvalidOperationException("No audio processing option is selected.");
        }
        // Both checks run before the workload is acquired, so invalid input fails without claiming
        // the eldeNor runtime. The resource check runs here with no duration because it is not
        // yet known.
        UntrustedFileIntakePolicy.Validate(sourceFilePath);
        AudioProcessingResourcePolicy.Validate(default(TimeSpan?), request.Segments, request.Options);

        // The using declaration keeps the workload for the whole method and disposes it on return
        // or on any exception, so every later step, merging included, runs while the workload is
        // held.
        using var workload = await _workloadOrchestrator.BeginWorkloadAsync(
            EldeNorWorkloadKind.SpeechTranscription,
            "Teacher Context Manager audio transcription",
            cancellationToken);
        reportStatus?.Invoke("Reading audio metadata...");
        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            "audio-metadata-read-start",
            new Dictionary<string, string?>
            {
                ["sourceFileName"] = Path.GetFileName(sourceFilePath),
                ["extension"] = Path.GetExtension(sourceFilePath),
                ["fileExists"] = File.Exists(sourceFilePath).ToString(),
                ["fileSizeBytes"] = TryGetFileSize(sourceFilePath)?.ToString()
            },
            cancellationToken);

        var probe = await _probeService.ProbeAsync(
            sourceFilePath,
            attemptId,
            cancellationToken);
        if (!probe.Success)
        {
            await AudioProcessTraceLogger.TraceAsync(
                attemptId,
                "audio-metadata-read-failed",
                new Dictionary<string, string?>
                {
                    ["message"] = probe.Message,
                    ["warningCount"] = probe.Warnings.Count.ToString()
                },
                cancellationToken);
            throw new InvalidOperationException(probe.Message);
        }

        // Second resource check, now with the probed duration (still null if the probe could not
        // determine it), so length-dependent limits apply before any chunk is created.
        AudioProcessingResourcePolicy.Validate(probe.Duration, request.Segments, request.Options);

        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            "audio-metadata-read-complete",
            new Dictionary<string, string?>
            {
                ["durationKnown"] = probe.Duration.HasValue.ToString(),
                ["durationMs"] = probe.Duration.HasValue ? ((int)probe.Duration.Value.TotalMilliseconds).ToString() : null,
                ["sampleRate"] = probe.SampleRate?.ToString(),
                ["channels"] = probe.ChannelCount?.ToString(),
                ["format"] = probe.Format,
                ["warningCount"] = probe.Warnings.Count.ToString()
            },
            cancellationToken);

        // A copy, so the incompleteness warning added later does not change probe.Warnings; these
        // warnings reach the result only after Merge.
        var warnings = new List<string>(probe.Warnings);
        reportStatus?.Invoke("Preparing audio...");

        reportStatus?.Invoke("Creating audio chunks...");
        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            "audio-chunking-start",
            new Dictionary<string, string?>
            {
                ["segmentCount"] = request.Segments.Count.ToString()
            },
            cancellationToken);

        var chunks = await _chunkingService.CreateChunksAsync(
            sourceFilePath,
            request.Segments,
            request.Options,
            attemptId,
            reportStatus,
            cancellationToken);
        // Zero chunks is fatal; past this point chunks has at least one item, which the all-failed
        // handling below relies on.
        if (chunks.Count == 0)
        {
            await AudioProcessTraceLogger.TraceAsync(
                attemptId,
                "audio-chunking-failed",
                new Dictionary<string, string?>
                {
                    ["reason"] = "noChunksCreated"
                },
                cancellationToken);
            throw new InvalidOperationException(
                "Audio segment longer than supported and chunking failed.");
        }

        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            "audio-chunking-complete",
            new Dictionary<string, string?>
            {
                ["chunkCount"] = chunks.Count.ToString()
            },
            cancellationToken);

        var transcripts = new List<AudioChunkTranscript>();
        // Chunks are transcribed strictly in order, one at a time. Cancellation is checked before
        // each chunk, and a chunk whose result has Success false is recorded rather than ending
        // the loop.
        for (var index = 0; index < chunks.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The runtime-check trace is written only once, before the first chunk.
            if (index == 0)
            {
                reportStatus?.Invoke("Checking audio runtime...");
                await AudioProcessTraceLogger.TraceAsync(
                    attemptId,
                    "audio-runtime-check-start",
                    cancellationToken: cancellationToken);
            }
            reportStatus?.Invoke($"Transcribing audio chunk {index + 1}/{chunks.Count}...");
            // chunkDurationMs comes from the chunk's source times, e.g. 00:00:30 to 00:01:00 gives
            // 30000; the file size is null when the temp file is missing or unreadable.
            await AudioProcessTraceLogger.TraceAsync(
                attemptId,
                "audio-transcription-chunk-start",
                new Dictionary<string, string?>
                {
                    ["chunkIndex"] = (index + 1).ToString(),
                    ["chunkCount"] = chunks.Count.ToString(),
                    ["chunkDurationMs"] = ((int)(chunks[index].SourceEndTime - chunks[index].SourceStartTime).TotalMilliseconds).ToString(),
                    ["chunkFileSizeBytes"] = TryGetFileSize(chunks[index].TempAudioPath)?.ToString()
                },
                cancellationToken);

            // A blank display name falls back to the file name of the path; the fixed
            // TextInstruction limits the engine to plain transcription.
            var transcript = await _transcriptionEngine.TranscribeAsync(
                new AudioTranscriptionRequest
                {
                    AttemptId = attemptId,
                    Chunk = chunks[index],
                    SourceContextItemId = sourceContextItemId,
                    SourceFileName = string.IsNullOrWhiteSpace(sourceDisplayName)
                        ? Path.GetFileName(sourceFilePath)
                        : sourceDisplayName,
                    ChunkCount = chunks.Count,
                    Language = request.Options.Language,
                    IncludeTimecodes = request.Options.IncludeTimecodes,
                    TextInstruction = "Do not grade, evaluate, identify speakers, assess pronunciation, or infer student progress."
                },
                cancellationToken);
            transcripts.Add(transcript);
            await AudioProcessTraceLogger.TraceAsync(
                attemptId,
                transcript.Success ? "audio-transcription-chunk-complete" : "audio-transcription-chunk-failed",
                new Dictionary<string, string?>
                {
                    ["chunkIndex"] = (index + 1).ToString(),
                    ["chunkCount"] = chunks.Count.ToString(),
                    ["success"] = transcript.Success.ToString(),
                    ["transcriptCharCount"] = transcript.TranscriptText.Length.ToString(),
                    ["warningCount"] = transcript.Warnings.Count.ToString(),
                    ["errorMessage"] = transcript.ErrorMessage
                },
                cancellationToken);
        }

        var failedTranscripts = transcripts
            .Where(transcript => !transcript.Success)
            .ToList();
        // Equality means all chunks failed, e.g. 3 of 3 failed throws while 1 of 3 only adds a
        // warning. Because at least one chunk exists, failedTranscripts[0] is present here, and
        // its message plus any diagnostic id line becomes the exception text.
        if (failedTranscripts.Count == transcripts.Count)
        {
            reportStatus?.Invoke("Audio transcription failed.");
            await AudioProcessTraceLogger.TraceAsync(
                attemptId,
                "audio-transcription-all-chunks-failed",
                new Dictionary<string, string?>
                {
                    ["chunkCount"] = transcripts.Count.ToString(),
                    ["message"] = BuildFailureMessage(failedTranscripts[0])
                },
                cancellationToken);
            throw new InvalidOperationException(BuildFailureMessage(failedTranscripts[0]));
        }
        if (failedTranscripts.Count > 0)
        {
            warnings.Add(
                $"Audio transcription is incomplete. " +
                $"{failedTranscripts.Count} of {transcripts.Count} chunks failed.");
            reportStatus?.Invoke("Audio transcription incomplete. Some chunks failed.");
        }

        reportStatus?.Invoke("Merging transcript...");
        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            "audio-transcription-start",
            new Dictionary<string, string?>
            {
                ["successfulChunkCount"] = (transcripts.Count - failedTranscripts.Count).ToString(),
                ["failedChunkCount"] = failedTranscripts.Count.ToString()
            },
            cancellationToken);

        // Merge receives every transcript, failed ones included; it skips failed chunks when
        // writing the text.
        var result = _transcriptMerger.Merge(
            sourceContextItemId,
            string.IsNullOrWhiteSpace(sourceDisplayName)
                ? Path.GetFileName(sourceFilePath)
                : sourceDisplayName,
            request.Segments,
            transcripts,
            request.Options);

        // Probe and incompleteness warnings are appended after Merge has already built
        // MergedTranscript, so they appear in result.Warnings but not in the Warnings line of the
        // transcript text. Blanks and case-insensitive duplicates of existing entries are skipped.
        foreach (var warning in warnings)
        {
            if (!string.IsNullOrWhiteSpace(warning) &&
                !result.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
            {
                result.Warnings.Add(warning);
            }
        }
        reportStatus?.Invoke(
            failedTranscripts.Count > 0
                ? "Audio transcription incomplete. Some chunks failed."
                : "Audio transcription complete.");
        await AudioProcessTraceLogger.TraceAsync(
            attemptId,
            failedTranscripts.Count > 0
                ? "audio-transcription-partial-success"
                : "audio-transcription-complete",
            new Dictionary<string, string?>
            {
                ["chunkCount"] = transcripts.Count.ToString(),
                ["failedChunkCount"] = failedTranscripts.Count.ToString(),
                ["transcriptCharCount"] = result.MergedTranscript.Length.ToString(),
                ["warningCount"] = result.Warnings.Count.ToString()
            },
            cancellationToken);
        return result;
    }

    /// <summary>
    /// Uses the chunk's trimmed ErrorMessage, or a generic sentence when it is blank. It then
    /// appends, after a space, the first warning containing "AudioDiagnosticRequestId=" (ignoring
    /// case). For example, error " Timed out " with such a warning gives "Timed out" followed by
    /// that warning.
    /// </summary>
    private static string BuildFailureMessage(AudioChunkTranscript transcript)
    {
        var baseMessage = string.IsNullOrWhiteSpace(transcript.ErrorMessage)
            ? "Audio transcription could not be completed."
            : transcript.ErrorMessage.Trim();
        var diagnosticLine = transcript.Warnings.FirstOrDefault(warning =>
            warning.Contains("AudioDiagnosticRequestId=", StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(diagnosticLine)
            ? baseMessage
            : $"{baseMessage} {diagnosticLine}";
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or the listed I/O, access and argument
    /// exceptions, so gathering trace data does not end the run in those cases; other exception
    /// types still propagate.
    /// </summary>
    private static long? TryGetFileSize(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                ? null
                : new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
