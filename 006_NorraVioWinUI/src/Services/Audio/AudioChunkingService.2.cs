using System.Diagnostics;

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

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "-hide_banner", "-nostdin", "-i", sourceFilePath, "-vn", "-af", "silencedetect=noise=-35dB:d=0.4", "-f", "null", "-" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return Array.Empty<TimeSpan>();
        }

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(QuietPointDetectionTimeout);
            // silencedetect writes its findings to stderr; stdout is drained so neither pipe blocks.
            var outputTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var errorTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token);
            await outputTask;
            var error = await errorTask;
            return process.ExitCode == 0 ? ParseSilenceMidpoints(error) : Array.Empty<TimeSpan>();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            await AudioChildProcessTerminator.KillAsync(process, "ffmpeg-silencedetect");
            await AudioProcessTraceLogger.TraceAsync(attemptId, "audio-external-process-timeout", new Dictionary<string, string?>
            {
                ["tool"] = "ffmpeg-silencedetect"
            }, CancellationToken.None);
            return Array.Empty<TimeSpan>();
        }
        catch (OperationCanceledException)
        {
            await AudioChildProcessTerminator.KillAsync(process, "ffmpeg-silencedetect");
            throw;
        }
    }
}
