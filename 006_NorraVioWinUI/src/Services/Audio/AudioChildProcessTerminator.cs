using System.Diagnostics;

namespace NorraVio.WinUI.Services.Audio;

/// <summary>
/// Ends a child tool process (ffprobe, ffmpeg, whisper) with its whole process tree and waits
/// briefly for it to exit, so a cancelled step leaves nothing running.
/// </summary>
public static class AudioChildProcessTerminator
{
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    public static async Task KillAsync(Process process, string purpose)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            if (process.HasExited)
            {
                return;
            }

            process.Kill(entireProcessTree: true);
            using var timeout = new CancellationTokenSource(ExitWait);
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException or NotSupportedException)
        {
            Trace.TraceWarning("Audio child process for {0} could not be ended: {1}", purpose, exception.GetType().Name);
        }
    }
}
