using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Audio;

public sealed partial class AudioChunkingService
{
    private static readonly TimeSpan QuietPointDetectionTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Runs ffmpeg silencedetect over the whole file. A missing ffmpeg, a failed run or a timeout
    /// gives no quiet points, so chunking falls back to safe time boundaries.
    /// </summary>
    private static async Task<IReadOnlyList<TimeSpan>> DetectQuietPointsAsync(
        string sourceFilePath,
        string audioProcessAttemptId,
        CancellationToken cancellationToken)
    {
        var attemptId = string.IsNullOrWhiteSpace(audioProcessAttemptId) ? "unknown" : audioProcessAttemptId;
        var ffmpegPath = AudioToolLocator.FindExecutable("ffmpeg.exe") ?? AudioToolLocator.FindExecutable("ffmpeg");
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return Array.Empty<TimeSpan>();
        }

        var run = await CliProcess.RunAsync(
            ffmpegPath,
            new[] { "-hide_banner", "-nostdin", "-i", sourceFilePath, "-vn", "-af", "silencedetect=noise=-35dB:d=0.4", "-f", "null", "-" },
            QuietPointDetectionTimeout,
            cancellationToken);
        if (run.TimedOut)
        {
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-external-process-timeout", new Dictionary<string, string?>
            {
                ["tool"] = "ffmpeg-silencedetect"
            }, CancellationToken.None);
            return Array.Empty<TimeSpan>();
        }

        // silencedetect writes its findings to stderr.
        return run.ExitCode == 0 ? ParseSilenceMidpoints(run.Stderr) : Array.Empty<TimeSpan>();
    }
}
