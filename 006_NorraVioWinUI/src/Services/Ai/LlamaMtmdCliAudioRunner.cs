using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Runs llama.cpp's llama-mtmd-cli with an audio-capable model, its projector (--mmproj) and one
/// audio file, and returns the generated text from stdout as the transcript.
/// </summary>
public sealed class LlamaMtmdCliAudioRunner : ILlamaMtmdCliAudioRunner
{
    private const int ExcerptLength = 400;

    public async Task<LlamaMtmdCliAudioResult> RunAsync(LlamaMtmdCliAudioRequest request, CancellationToken cancellationToken = default)
    {
        var result = new LlamaMtmdCliAudioResult { CliFitMode = request.CliFitMode, CliFitArguments = request.CliFitArguments };
        // File checks run before any argument building, so these failures leave ProcessStarted
        // false and ExitCode at its default.
        if (string.IsNullOrWhiteSpace(request.ExecutablePath) || !File.Exists(request.ExecutablePath))
        {
            return Fail(result, "ExecutableMissing", "llama-mtmd-cli was not found.");
        }

        if (!File.Exists(request.ModelPath) || !File.Exists(request.MmprojPath))
        {
            return Fail(result, "ModelMissing", "The audio model or its projector file was not found.");
        }

        if (!File.Exists(request.AudioPath))
        {
            return Fail(result, "AudioMissing", "The audio file was not found.");
        }

        // MaxOutputTokens below 1 is raised to 1. Numbers use the invariant culture so a
        // temperature of 0.2 is never passed as "0,2" on a comma-decimal locale.
        var arguments = new List<string>
        {
            "-m", request.ModelPath,
            "--mmproj", request.MmprojPath,
            "--audio", request.AudioPath,
            "-p", request.Prompt,
            "-n", Math.Max(1, request.MaxOutputTokens).ToString(CultureInfo.InvariantCulture),
            "--temp", request.Temperature.ToString(CultureInfo.InvariantCulture)
        };
        // A ContextSize of zero or less omits -c and leaves the CLI's own default in effect.
        if (request.ContextSize > 0)
        {
            arguments.AddRange(["-c", request.ContextSize.ToString(CultureInfo.InvariantCulture)]);
        }

        // Extra arguments are split on whitespace only, so "-ngl 99" becomes two arguments, and a
        // quoted value containing spaces is split as well.
        arguments.AddRange(Regex.Matches(request.CliFitArguments ?? string.Empty, @"\S+").Select(match => match.Value));
        // Any argument naming an existing file is cut to its file name, so the recorded command
        // line carries no directories.
        result.SanitizedArgumentList = string.Join(' ', arguments.Select(argument => File.Exists(argument) ? Path.GetFileName(argument) : argument));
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
        // Stderr flags are plain substring checks and are filled in before the outcome checks, so
        // failed results carry them too.
        result.ModelLoadMentioned = run.Stderr.Contains("model", StringComparison.OrdinalIgnoreCase) && run.Stderr.Contains("load", StringComparison.OrdinalIgnoreCase);
        result.MmprojLoadMentioned = run.Stderr.Contains("mmproj", StringComparison.OrdinalIgnoreCase) || run.Stderr.Contains("clip", StringComparison.OrdinalIgnoreCase);
        result.DeviceMentioned = run.Stderr.Contains("device", StringComparison.OrdinalIgnoreCase);
        result.ErrorMentioned = run.Stderr.Contains("error", StringComparison.OrdinalIgnoreCase);
        result.AudioInputEvidenceDetected = run.Stderr.Contains("audio", StringComparison.OrdinalIgnoreCase);
        result.AudioInputEvidenceSource = result.AudioInputEvidenceDetected ? "stderr" : string.Empty;
        if (!run.Started)
        {
            return Fail(result, "ProcessStartFailed", "llama-mtmd-cli could not be started.");
        }

        // A timed-out run is reported as Timeout whatever its exit code.
        if (run.TimedOut)
        {
            return Fail(result, "Timeout", $"llama-mtmd-cli did not finish within {(int)request.Timeout.TotalSeconds}s.");
        }

        if (run.ExitCode != 0)
        {
            result.CrashCategory = result.ErrorMentioned ? "ReportedError" : "NonZeroExit";
            return Fail(result, "ProcessFailed", $"llama-mtmd-cli exited with code {run.ExitCode}.");
        }

        result.TranscriptText = run.Stdout.Trim();
        result.OutputExcerpt = CliProcess.First(result.TranscriptText, ExcerptLength);
        // An empty transcript is success only when AllowEmptyTranscript is set; NoSpeechAccepted
        // marks exactly that case.
        result.NoSpeechAccepted = result.TranscriptText.Length == 0 && request.AllowEmptyTranscript;
        if (result.TranscriptText.Length == 0 && !request.AllowEmptyTranscript)
        {
            return Fail(result, "EmptyTranscript", "llama-mtmd-cli returned no text.");
        }

        result.Success = true;
        // The chunk is shown 1-based with the count floored at 1, e.g. index 0 and count 0 give
        // "chunk=1/1".
        result.MetadataSafeDetails = $"attempt={request.AttemptId}; chunk={request.ChunkIndex + 1}/{Math.Max(1, request.ChunkCount)}; exitCode={run.ExitCode}; durationMs={run.DurationMs}";
        return result;
    }

    /// <summary>
    /// Details are overwritten with the failure category; before the process runs, exit code and
    /// duration are still their defaults.
    /// </summary>
    private static LlamaMtmdCliAudioResult Fail(LlamaMtmdCliAudioResult result, string category, string reason)
    {
        result.Success = false;
        result.FailureCategory = category;
        result.FailureReason = reason;
        result.MetadataSafeDetails = $"failureCategory={category}; exitCode={result.ExitCode}; durationMs={result.DurationMs}";
        return result;
    }
}
