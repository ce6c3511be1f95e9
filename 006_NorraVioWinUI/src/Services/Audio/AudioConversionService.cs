/*
 * Turns one time range of a source file into a 16 kHz mono 16-bit PCM WAV file in the app cache by
 * running ffmpeg as a child process. Each call checks its inputs, locates ffmpeg and builds the
 * argument list, then runs ffmpeg under a five-minute limit. Afterwards it checks the exit code,
 * confirms the output exists and is non-empty, and probes it. Each stage is written to the trace
 * log under the attempt id, with directories stripped from paths and stderr reduced to excerpts.
 * Failures are classified from stderr text and raised as InvalidOperationException with a short
 * message.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace NorraVio.WinUI.Services.Audio;

// Converts selected source audio to Gemma-safe mono 16kHz WAV chunks in the audio cache.
public sealed class AudioConversionService
{
    /// <summary>
    /// Subfolder under the application cache directory that holds every produced chunk.
    /// </summary>
    private const string AudioCacheFolderName = "AudioTranscription";
    /// <summary>
    /// These four values feed both the ffmpeg arguments and the trace entries, so the log reports
    /// exactly what was requested.
    /// </summary>
    private const string OutputAudioCodec = "pcm_s16le";
    private const int OutputSampleRate = 16_000;
    private const int OutputChannels = 1;
    private const string OutputContainer = "wav";

    /// <summary>
    /// Creates the folder on every call if it is absent, so callers can write into the returned
    /// path directly.
    /// </summary>
    public string GetAudioCacheFolder()
    {
        var folder = Path.Combine(ApplicationDataPaths.CacheDirectory, AudioCacheFolderName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Returns the full path of a new WAV file. The output covers endTime - startTime seconds of
    /// source time, beginning at startTime.
    /// </summary>
    public async Task<string> CreateGemmaReadyChunkAsync(
        string sourceFilePath,
        TimeSpan startTime,
        TimeSpan endTime,
        int chunkIndex,
        string audioProcessAttemptId = "",
        CancellationToken cancellationToken = default)
    {
        // Blank ids become "unknown", so trace entries and error messages always carry some id.
        var attemptId = string.IsNullOrWhiteSpace(audioProcessAttemptId) ? "unknown" : audioProcessAttemptId;
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("Audio file could not be found.", sourceFilePath);
        }

        if (endTime <= startTime)
        {
            throw new InvalidOperationException("Invalid segment selection.");
        }

        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-ffmpeg-discovery-start", cancellationToken: cancellationToken);
        // Tries the Windows executable name first, then the bare name.
        var ffmpegPath = AudioToolLocator.FindExecutable("ffmpeg.exe") ?? AudioToolLocator.FindExecutable("ffmpeg");
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-ffmpeg-discovery-complete", new Dictionary<string, string?>
        {
            ["found"] = (!string.IsNullOrWhiteSpace(ffmpegPath)).ToString(),
            ["fileName"] = string.IsNullOrWhiteSpace(ffmpegPath) ? null : Path.GetFileName(ffmpegPath)
        }, cancellationToken);
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            throw new InvalidOperationException("Audio preprocessing requires ffmpeg. Please configure or install ffmpeg before transcribing audio. Attempt id: " + attemptId);
        }

        var sourceName = MakeSafeFileName(Path.GetFileNameWithoutExtension(sourceFilePath));
        // A millisecond UTC stamp plus the three-digit chunk index (7 becomes 007) keeps names
        // from repeated runs on the same source apart.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        var outputPath = Path.Combine(GetAudioCacheFolder(), $"{sourceName}_chunk_{chunkIndex:000}_{timestamp}.wav");
        var duration = endTime - startTime;

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -y overwrites without prompting and -nostdin stops ffmpeg from reading the console; both
        // matter because nothing is ever written to the child's input.
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-hide_banner");
        startInfo.ArgumentList.Add("-nostdin");
        // -ss and -t placed before -i apply to the input, so only the selected range is read.
        startInfo.ArgumentList.Add("-ss");
        startInfo.ArgumentList.Add(FormatSeconds(startTime));
        startInfo.ArgumentList.Add("-t");
        startInfo.ArgumentList.Add(FormatSeconds(duration));
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(sourceFilePath);
        // Drops video, takes only the first audio stream of the input, and forces channel count,
        // sample rate and codec.
        startInfo.ArgumentList.Add("-vn");
        startInfo.ArgumentList.Add("-map");
        startInfo.ArgumentList.Add("0:a:0");
        startInfo.ArgumentList.Add("-ac");
        startInfo.ArgumentList.Add(OutputChannels.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-ar");
        startInfo.ArgumentList.Add(OutputSampleRate.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-c:a");
        startInfo.ArgumentList.Add(OutputAudioCodec);
        startInfo.ArgumentList.Add(outputPath);
        // The logged argument string replaces full paths with bare file names.
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-ffmpeg-convert-command-built", new Dictionary<string, string?>
        {
            ["executableFileName"] = Path.GetFileName(ffmpegPath),
            ["inputFileName"] = Path.GetFileName(sourceFilePath),
            ["outputFileName"] = Path.GetFileName(outputPath),
            ["startSeconds"] = FormatSeconds(startTime),
            ["durationSeconds"] = FormatSeconds(duration),
            ["selectedOutputCodec"] = OutputAudioCodec,
            ["sampleRate"] = OutputSampleRate.ToString(CultureInfo.InvariantCulture),
            ["channels"] = OutputChannels.ToString(CultureInfo.InvariantCulture),
            ["outputFormat"] = OutputContainer,
            ["argumentCount"] = startInfo.ArgumentList.Count.ToString(CultureInfo.InvariantCulture),
            ["argumentString"] = BuildSanitizedArgumentString(startInfo.ArgumentList, sourceFilePath, outputPath)
        }, cancellationToken);

        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-preprocess-start", new Dictionary<string, string?>
        {
            ["chunkIndex"] = chunkIndex.ToString(),
            ["sourceFileName"] = Path.GetFileName(sourceFilePath),
            ["startMs"] = ((int)startTime.TotalMilliseconds).ToString(),
            ["endMs"] = ((int)endTime.TotalMilliseconds).ToString(),
            ["ffmpegFileName"] = Path.GetFileName(ffmpegPath)
        }, cancellationToken);
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-external-process-start", new Dictionary<string, string?>
        {
            ["tool"] = "ffmpeg-convert",
            ["chunkIndex"] = chunkIndex.ToString()
        }, cancellationToken);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("ffmpeg could not be started.");
        string output;
        string error;
        try
        {
            // Linked source that fires on caller cancellation or after five minutes, whichever
            // comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromMinutes(5));
            // Both pipes are drained while waiting for exit; reading them only after exit could
            // block if ffmpeg fills a pipe buffer.
            var outputTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var errorTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token);
            output = await outputTask;
            error = await errorTask;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryKill(process);
            throw;
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            // Logged with CancellationToken.None, so the timeout record is not bound to either
            // token.
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-external-process-timeout", new Dictionary<string, string?>
            {
                ["tool"] = "ffmpeg-convert",
                ["chunkIndex"] = chunkIndex.ToString(),
                ["timeoutSeconds"] = "300"
            }, CancellationToken.None);
            throw new InvalidOperationException("Audio conversion timed out. Attempt id: " + attemptId);
        }
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-external-process-exit", new Dictionary<string, string?>
        {
            ["tool"] = "ffmpeg-convert",
            ["chunkIndex"] = chunkIndex.ToString(),
            ["exitCode"] = process.ExitCode.ToString()
        }, cancellationToken);

        // A zero exit code is not enough on its own; the output file must also exist.
        if (process.ExitCode != 0 || !File.Exists(outputPath))
        {
            var classification = ClassifyFfmpegFailure(process.ExitCode, error, sourceFilePath);
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-preprocess-failed", new Dictionary<string, string?>
            {
                ["chunkIndex"] = chunkIndex.ToString(),
                ["exitCode"] = process.ExitCode.ToString(),
                ["failureClass"] = classification,
                ["stdoutExcerpt"] = CreateExcerpt(output),
                ["stderrExcerpt"] = CreateExcerpt(error)
            }, cancellationToken);
            throw new InvalidOperationException(CreateUserFacingFailureMessage(process.ExitCode, classification));
        }

        var outputInfo = new FileInfo(outputPath);
        // An output file that exists but has zero bytes also counts as a failure.
        if (outputInfo.Length <= 0)
        {
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-preprocess-failed", new Dictionary<string, string?>
            {
                ["chunkIndex"] = chunkIndex.ToString(),
                ["failureClass"] = "empty-output",
                ["outputFileName"] = Path.GetFileName(outputPath)
            }, cancellationToken);
            throw new InvalidOperationException("Audio conversion failed because ffmpeg produced an empty chunk. Please see the audio process trace log.");
        }

        // Probe results are recorded in the trace, and nothing below rejects the chunk based on
        // them.
        var probe = await new AudioProbeService().ProbeAsync(outputPath, attemptId, cancellationToken);
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-preprocess-output-validated", new Dictionary<string, string?>
        {
            ["chunkIndex"] = chunkIndex.ToString(),
            ["outputFileName"] = Path.GetFileName(outputPath),
            ["outputSizeBytes"] = outputInfo.Length.ToString(CultureInfo.InvariantCulture),
            ["probeSuccess"] = probe.Success.ToString(),
            ["sampleRate"] = probe.SampleRate?.ToString(CultureInfo.InvariantCulture),
            ["channels"] = probe.ChannelCount?.ToString(CultureInfo.InvariantCulture),
            ["codec"] = probe.CodecName,
            ["format"] = probe.Format
        }, cancellationToken);
        await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-preprocess-complete", new Dictionary<string, string?>
        {
            ["chunkIndex"] = chunkIndex.ToString(),
            ["outputFileName"] = Path.GetFileName(outputPath),
            ["outputSizeBytes"] = outputInfo.Length.ToString(CultureInfo.InvariantCulture)
        }, cancellationToken);

        return outputPath;
    }

    /// <summary>
    /// Seconds with up to three decimals in invariant culture: 90 s gives "90", 75.25 s gives
    /// "75.25" and 1.23456 s gives "1.235".
    /// </summary>
    private static string FormatSeconds(TimeSpan value)
    {
        return value.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_'. It falls back to "audio" when
    /// the input is blank or the result is blank after trimming.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            value = "audio";
        }

        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidCharacter, '_');
        }

        return string.IsNullOrWhiteSpace(value.Trim()) ? "audio" : value.Trim();
    }

    /// <summary>
    /// Flattens line breaks to spaces and cuts the text at 500 characters, appending "..." when
    /// cut, so an excerpt fits in one trace value.
    /// </summary>
    private static string CreateExcerpt(string? text)
    {
        var normalized = (text ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        return normalized.Length <= 500 ? normalized : normalized[..500] + "...";
    }

    /// <summary>
    /// Arguments that exactly equal the input or output path become bare file names; every argument
    /// is then quoted only if it contains a space.
    /// </summary>
    private static string BuildSanitizedArgumentString(Collection<string> arguments, string inputPath, string outputPath)
    {
        var inputFileName = Path.GetFileName(inputPath);
        var outputFileName = Path.GetFileName(outputPath);
        var sanitized = arguments.Select(argument =>
        {
            if (string.Equals(argument, inputPath, StringComparison.Ordinal))
            {
                return QuoteIfNeeded(inputFileName);
            }

            if (string.Equals(argument, outputPath, StringComparison.Ordinal))
            {
                return QuoteIfNeeded(outputFileName);
            }

            return QuoteIfNeeded(argument);
        });
        return string.Join(" ", sanitized);
    }

    private static string QuoteIfNeeded(string value)
    {
        // Only spaces trigger quoting; quotes inside a quoted value are escaped with a backslash.
        return value.Contains(' ', StringComparison.Ordinal) ? $"\"{value.Replace("\"", "\\\"", StringComparison.Ordinal)}\"" : value;
    }

    /// <summary>
    /// Checks run in order and the first match wins. If the source file is now missing, the result
    /// is missing-input-file whatever stderr says.
    /// </summary>
    private static string ClassifyFfmpegFailure(int exitCode, string? stderr, string sourceFilePath)
    {
        var text = stderr ?? string.Empty;
        if (!File.Exists(sourceFilePath) || text.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase))
        {
            return "missing-input-file";
        }

        if (text.Contains("Stream map", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("matches no streams", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Output file #0 does not contain any stream", StringComparison.OrdinalIgnoreCase))
        {
            return "no-audio-stream";
        }

        if (text.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
        {
            return "permission-or-path";
        }

        if (text.Contains("Unknown decoder", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Decoder not found", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Invalid data found", StringComparison.OrdinalIgnoreCase))
        {
            return "unsupported-input-codec";
        }

        // Exit code -22 alone is enough for this class, even when stderr matches nothing here.
        if (exitCode == -22 || text.Contains("Invalid argument", StringComparison.OrdinalIgnoreCase) || text.Contains("Error setting option", StringComparison.OrdinalIgnoreCase))
        {
            return "invalid-arguments";
        }

        return "unknown-ffmpeg-error";
    }

    private static string CreateUserFacingFailureMessage(int exitCode, string classification)
    {
        // Checked before the class mapping, so exit -22 gives the arguments message even when
        // stderr matched an earlier class such as no-audio-stream.
        if (exitCode == -22 || string.Equals(classification, "invalid-arguments", StringComparison.OrdinalIgnoreCase))
        {
            return "Audio conversion failed because ffmpeg rejected the conversion arguments. Please see the audio process trace log.";
        }

        return classification switch
        {
            "missing-input-file" => "Audio conversion failed because the source audio file could not be found.",
            "no-audio-stream" => "Audio conversion failed because ffmpeg could not find an audio stream in this file.",
            "unsupported-input-codec" => "Audio conversion failed because ffmpeg could not decode this audio format.",
            "permission-or-path" => "Audio conversion failed because the audio file or output folder could not be accessed.",
            _ => "Audio conversion failed. Please see the audio process trace log."
        };
    }

    /// <summary>
    /// Kills the whole process tree if it is still running. InvalidOperationException and
    /// NotSupportedException from the check or the kill are ignored, so the exception raised
    /// afterwards by the caller is the one that surfaces.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }
}
