/*
 * Runs whisper-cli once on one audio file and fills a result that describes both the run and the
 * transcript. The executable, the model and the audio are checked in that order, and the first one
 * missing fails without starting a process. Otherwise the argument list is built and run through
 * CliProcess.RunAsync. Diagnostics (sizes, excerpts, a backend guess from stderr) are recorded
 * before any failure check, so failed runs still carry them. Fail and the success path each write
 * MetadataSafeDetails only from identifiers, codes, counts and timings.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Runs whisper.cpp's whisper-cli on one audio file and returns its transcript (stdout, without
/// timestamps). The transcript is the only output; stderr is kept in excerpts for diagnostics.
/// </summary>
public sealed class WhisperCppCliAudioRunner : IWhisperCppCliAudioRunner
{
    /// <summary>
    /// The first and last 400 characters of stdout and of stderr are kept as excerpts.
    /// </summary>
    private const int ExcerptLength = 400;

    public async Task<WhisperCppCliAudioResult> RunAsync(WhisperCppCliAudioRequest request, CancellationToken cancellationToken = default)
    {
        var result = new WhisperCppCliAudioResult { ProbeVariantId = request.ProbeVariantId };
        // These checks run before anything is started. A failure here leaves the run fields,
        // including the exit code and duration, unset.
        if (string.IsNullOrWhiteSpace(request.ExecutablePath) || !File.Exists(request.ExecutablePath))
        {
            return Fail(result, "ExecutableMissing", "whisper-cli was not found.");
        }

        if (string.IsNullOrWhiteSpace(request.ModelPath) || !File.Exists(request.ModelPath))
        {
            return Fail(result, "ModelMissing", "The whisper model file was not found.");
        }

        if (string.IsNullOrWhiteSpace(request.AudioPath) || !File.Exists(request.AudioPath))
        {
            return Fail(result, "AudioMissing", "The audio file was not found.");
        }

        // CPU is forced either by ForceNoGpu or by a GpuMode of "CPU" in any case. Any other mode
        // leaves the device choice to whisper-cli and is reported as Auto.
        var noGpu = request.ForceNoGpu || string.Equals(request.GpuMode, "CPU", StringComparison.OrdinalIgnoreCase);
        // -nt drops timestamps and -np suppresses whisper-cli's progress prints, so stdout carries
        // only transcript lines.
        var arguments = new List<string> { "-m", request.ModelPath, "-f", request.AudioPath, "-nt", "-np" };
        // A blank language, or one starting with "Auto", means auto-detection; any other value
        // goes through LanguageCode.
        var language = string.IsNullOrWhiteSpace(request.Language) || request.Language.StartsWith("Auto", StringComparison.OrdinalIgnoreCase)
            ? "auto"
            : LanguageCode(request.Language);
        arguments.AddRange(["-l", language]);
        if (request.TranslateToEnglish)
        {
            arguments.Add("-tr");
        }

        if (request.Threads > 0)
        {
            arguments.AddRange(["-t", request.Threads.ToString(CultureInfo.InvariantCulture)]);
        }

        if (noGpu)
        {
            arguments.Add("-ng");
        }

        result.NoGpuFlagUsed = noGpu;
        result.DeviceMode = noGpu ? "CPU" : "Auto";
        // For logging, any argument that names an existing file is reduced to its file name, so
        // "D:\m\model.bin" becomes "model.bin". ExactCommandLine keeps the full paths and quotes
        // those that contain spaces.
        result.SanitizedArgumentList = string.Join(' ', arguments.Select(argument => File.Exists(argument) ? Path.GetFileName(argument) : argument));
        result.ExactCommandLine = "\"" + request.ExecutablePath + "\" " + string.Join(' ', arguments.Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument));
        var run = await CliProcess.RunAsync(request.ExecutablePath, arguments, request.Timeout, cancellationToken);
        result.ProcessStarted = run.Started;
        result.ProcessExited = run.Exited;
        result.ExitCode = run.ExitCode;
        result.DurationMs = run.DurationMs;
        result.StdoutCharCount = run.Stdout.Length;
        result.StderrCharCount = run.Stderr.Length;
        result.FirstStdoutExcerpt = CliProcess.First(run.Stdout, ExcerptLength);
        result.LastStdoutExcerpt = CliProcess.Last(run.Stdout, ExcerptLength);
        result.FirstStderrExcerpt = CliProcess.First(run.Stderr, ExcerptLength);
        result.LastStderrExcerpt = CliProcess.Last(run.Stderr, ExcerptLength);
        // The backend is guessed from stderr text, and CUDA wins over Vulkan. When neither is
        // mentioned, CPU is reported, which includes an empty stderr from a process that never
        // started.
        result.DetectedBackendKind = run.Stderr.Contains("CUDA", StringComparison.OrdinalIgnoreCase) ? "CUDA"
            : run.Stderr.Contains("Vulkan", StringComparison.OrdinalIgnoreCase) ? "Vulkan"
            : "CPU";
        if (!run.Started)
        {
            return Fail(result, "ProcessStartFailed", "whisper-cli could not be started.");
        }

        // Start failure is checked first, then timeout, then the exit code, so a timed-out run is
        // reported as Timeout whatever its code.
        if (run.TimedOut)
        {
            return Fail(result, "Timeout", $"whisper-cli did not finish within {(int)request.Timeout.TotalSeconds}s.");
        }

        if (run.ExitCode != 0)
        {
            return Fail(result, "ProcessFailed", $"whisper-cli exited with code {run.ExitCode}.");
        }

        // Lines are trimmed, blank ones dropped, and the rest rejoined with the platform newline.
        // Splitting on '\n' alone still handles CRLF because TrimEntries removes the '\r'.
        result.TranscriptText = string.Join(Environment.NewLine, run.Stdout
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        // Audio input counts as seen when stderr mentions "processing" or the transcript is
        // non-empty. As the evidence source, the transcript is preferred over stderr.
        result.AudioInputEvidenceDetected = run.Stderr.Contains("processing", StringComparison.OrdinalIgnoreCase) || result.TranscriptText.Length > 0;
        result.AudioInputEvidenceSource = result.TranscriptText.Length > 0 ? "transcript" : result.AudioInputEvidenceDetected ? "stderr" : string.Empty;
        // An empty transcript succeeds only when AllowEmptyTranscript is set, and then
        // NoSpeechAccepted records it.
        result.NoSpeechAccepted = result.TranscriptText.Length == 0 && request.AllowEmptyTranscript;
        if (result.TranscriptText.Length == 0 && !request.AllowEmptyTranscript)
        {
            return Fail(result, "EmptyTranscript", "whisper-cli returned no transcript.");
        }

        result.Success = true;
        // The chunk is shown 1-based, and a ChunkCount below 1 is shown as 1, so index 0 with
        // count 0 reads "chunk=1/1".
        result.MetadataSafeDetails = $"attempt={request.AttemptId}; chunk={request.ChunkIndex + 1}/{Math.Max(1, request.ChunkCount)}; exitCode={run.ExitCode}; durationMs={run.DurationMs}; transcriptChars={result.TranscriptText.Length}";
        return result;
    }

    /// <summary>
    /// Keeps every field already filled in and overwrites MetadataSafeDetails with the category,
    /// exit code and duration only.
    /// </summary>
    private static WhisperCppCliAudioResult Fail(WhisperCppCliAudioResult result, string category, string reason)
    {
        result.Success = false;
        result.FailureCategory = category;
        result.FailureReason = reason;
        result.MetadataSafeDetails = $"failureCategory={category}; exitCode={result.ExitCode}; durationMs={result.DurationMs}";
        return result;
    }

    /// <summary>
    /// Known English names map to two-letter codes. Any other 2- or 3-letter value is passed
    /// through lowercased (so "DE" becomes "de"), and anything else falls back to "auto".
    /// </summary>
    private static string LanguageCode(string language) => language.Trim() switch
    {
        var value when value.Equals("German", StringComparison.OrdinalIgnoreCase) => "de",
        var value when value.Equals("English", StringComparison.OrdinalIgnoreCase) => "en",
        var value when value.Equals("French", StringComparison.OrdinalIgnoreCase) => "fr",
        var value when value.Equals("Spanish", StringComparison.OrdinalIgnoreCase) => "es",
        var value when value.Equals("Italian", StringComparison.OrdinalIgnoreCase) => "it",
        var value when value.Equals("Portuguese", StringComparison.OrdinalIgnoreCase) => "pt",
        var value when value.Equals("Dutch", StringComparison.OrdinalIgnoreCase) => "nl",
        var value when value.Equals("Polish", StringComparison.OrdinalIgnoreCase) => "pl",
        var value when value.Equals("Latin", StringComparison.OrdinalIgnoreCase) => "la",
        var value when value.Length is 2 or 3 => value.ToLowerInvariant(),
        _ => "auto"
    };
}
