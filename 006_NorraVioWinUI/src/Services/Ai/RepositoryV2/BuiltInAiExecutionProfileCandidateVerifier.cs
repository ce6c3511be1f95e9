/*
 * Checks whether a candidate machine configuration can really run a profile by starting its
 * runtime and using it once. For llama profiles it runs the injected probe service first, then
 * starts the server on a free loopback port, polls /health and requests a one-token completion.
 * For whisper profiles it runs the executable with --help and then transcribes a generated
 * half-second silent WAV in a throwaway temporary folder. Early failures use the generic
 * "builtin-v1" result. Once the runtime check passes, results carry an adapter-specific id and
 * reason codes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed class BuiltInAiExecutionProfileCandidateVerifier : IAiExecutionProfileCandidateVerifier
{
    /// <summary>
    /// Supports matches against these ids ordinally, but VerifyAsync dispatches on the profile's
    /// AdapterId, not on a probe id.
    /// </summary>
    private static readonly HashSet<string> ProbeIds = new(["llama-health", "llama-cpp-capability-v1", "whisper-health", "whisper-cpp-capability-v1"], StringComparer.Ordinal);
    private readonly ILlamaRuntimeProbeService _llamaRuntimeProbe;

    public BuiltInAiExecutionProfileCandidateVerifier(ILlamaRuntimeProbeService llamaRuntimeProbe) => _llamaRuntimeProbe = llamaRuntimeProbe;

    public bool Supports(string probeId) => ProbeIds.Contains(probeId);

    public async Task<AiProfileCandidateVerificationResult> VerifyAsync(AiExecutionProfile profile, MachineAiConfiguration candidate, MachineAiExecutionProfileBinding binding, CancellationToken cancellationToken)
    {
        // Only the llama path uses the binding. Any adapter id other than these two fails with
        // "AdapterUnavailable".
        return profile.AdapterId switch
        {
            "llama-cpp" => await VerifyLlamaAsync(candidate, binding, cancellationToken).ConfigureAwait(false),
            "whisper-cpp" => await VerifyWhisperAsync(candidate, cancellationToken).ConfigureAwait(false),
            _ => Failure("AdapterUnavailable")
        };
    }

    private async Task<AiProfileCandidateVerificationResult> VerifyLlamaAsync(MachineAiConfiguration candidate, MachineAiExecutionProfileBinding binding, CancellationToken cancellationToken)
    {
        var executable = candidate.Runtime.EffectiveRuntimePath;
        var model = candidate.LlamaCppSettings.DefaultModelPath;
        // Only the model file is checked for existence here; the executable is left to the runtime
        // probe that follows.
        if (string.IsNullOrWhiteSpace(executable) || string.IsNullOrWhiteSpace(model) || !File.Exists(model))
        {
            return Failure("CandidateRuntimeOrModelMissing");
        }
        var runtime = await _llamaRuntimeProbe.ProbeAsync(executable, TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        if (!runtime.Success)
        {
            // An empty error category from the probe falls back to the generic
            // "RuntimeProbeFailed" code.
            return Failure(runtime.ErrorCategory.Length == 0 ? "RuntimeProbeFailed" : runtime.ErrorCategory);
        }
        // The OS picks the port, and the listener is released before the server is launched with
        // that number.
        var port = ReserveLoopbackPort();
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        } };
        process.StartInfo.ArgumentList.Add("--model");
        process.StartInfo.ArgumentList.Add(model);
        process.StartInfo.ArgumentList.Add("--host");
        process.StartInfo.ArgumentList.Add(IPAddress.Loopback.ToString());
        process.StartInfo.ArgumentList.Add("--port");
        process.StartInfo.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
        process.StartInfo.ArgumentList.Add("--ctx-size");
        process.StartInfo.ArgumentList.Add("256");
        // The cpu backend forces zero GPU layers; other backends keep the runtime's default.
        if (binding.BackendId == "cpu")
        {
            process.StartInfo.ArgumentList.Add("--n-gpu-layers");
            process.StartInfo.ArgumentList.Add("0");
        }
        try
        {
            if (!process.Start())
            {
                return Failure("RuntimeStartupFailed");
            }
            // Draining both redirected streams keeps the pipes from filling and stalling the
            // server; the read tasks are deliberately discarded.
            _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(5) };
            var ready = false;
            // Polls up to 120 times with 500 ms pauses, so at least about 60 s of waiting, plus up
            // to 5 s per request; it stops early if the server process exits.
            for (var attempt = 0; attempt < 120 && !process.HasExited; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Refused connections and per-request timeouts are swallowed so polling
                    // continues, while cancellation by the caller still propagates.
                    using var healthResponse = await client.GetAsync("/health", cancellationToken).ConfigureAwait(false);
                    ready = healthResponse.IsSuccessStatusCode;
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                if (ready)
                {
                    break;
                }
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }
            if (!ready)
            {
                // The runtime started but never reported healthy, so the result is "ran, not
                // passed" instead of a generic failure.
                return new AiProfileCandidateVerificationResult(true, false, "builtin-llama-v1", ["RuntimeHealthProbeFailed"]);
            }
            // The completion asks for one token at temperature 0, and only the HTTP status is
            // checked; the body is ignored.
            using var payload = new StringContent(JsonSerializer.Serialize(new { prompt = "Reply with OK.", n_predict = 1, temperature = 0 }), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync("/completion", payload, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new AiProfileCandidateVerificationResult(true, true, "builtin-llama-v1", [])
                : new AiProfileCandidateVerificationResult(true, false, "builtin-llama-v1", ["CapabilityInvocationFailed"]);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or HttpRequestException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // HTTP client timeouts map to this failure, but a TaskCanceledException caused by the
            // caller's token propagates.
            return Failure("CapabilityProbeFailed");
        }
        finally
        {
            // The server is killed, with its whole process tree, on every exit path, including
            // success; a race with its own exit is ignored.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            }
        }
    }

    private static async Task<AiProfileCandidateVerificationResult> VerifyWhisperAsync(MachineAiConfiguration candidate, CancellationToken cancellationToken)
    {
        var executable = candidate.LlamaCppSettings.WhisperExecutablePath;
        var model = candidate.LlamaCppSettings.WhisperModelPath;
        // Unlike the llama path, both the executable and the model must exist on disk.
        if (string.IsNullOrWhiteSpace(executable) || string.IsNullOrWhiteSpace(model) || !File.Exists(executable) || !File.Exists(model))
        {
            return Failure("CandidateRuntimeOrModelMissing");
        }
        // Exit code 0 from --help within 15 s counts as a working runtime.
        if (!await RunAsync(executable, ["--help"], TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false))
        {
            return Failure("RuntimeProbeFailed");
        }
        // A GUID in "N" format makes the folder unique per verification.
        var temporary = Path.Combine(Path.GetTempPath(), "NorraVio-whisper-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            var wave = Path.Combine(temporary, "probe.wav");
            WriteSilentWave(wave);
            var output = Path.Combine(temporary, "result");
            // "-of" gives an output prefix, and the code expects the text file at that prefix plus
            // ".txt".
            var success = await RunAsync(executable, ["-m", model, "-f", wave, "-otxt", "-of", output, "-nt"], TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
            return success && File.Exists(output + ".txt")
                ? new AiProfileCandidateVerificationResult(true, true, "builtin-whisper-v1", [])
                : new AiProfileCandidateVerificationResult(true, false, "builtin-whisper-v1", ["CapabilityInvocationFailed"]);
        }
        finally
        {
            // The folder and its contents are removed whether the transcription passed, failed or
            // threw.
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, recursive: true);
            }
        }
    }

    /// <summary>
    /// Returns true only when the process starts and exits with code 0 before the timeout. A
    /// timeout returns false, while cancellation by the caller is rethrown.
    /// </summary>
    private static async Task<bool> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        } };
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        try
        {
            if (!process.Start())
            {
                return false;
            }
            _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
            // The linked source fires on either the caller's cancellation or the timeout, and the
            // catch below tells the two apart.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            // The process is killed on both timeout and caller cancellation before deciding
            // whether to rethrow.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            // Only caller cancellation is rethrown; a timeout alone becomes a plain false.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            return false;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS assign a free loopback port, which is read back before the
    /// listener stops.
    /// </summary>
    private static int ReserveLoopbackPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Writes a standard 44-byte-header PCM WAV file containing nothing but silence.
    /// </summary>
    private static void WriteSilentWave(string path)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: false);
        const int dataSize = 16000;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size excludes the first 8 bytes: 36 header bytes + 16000 data bytes = 16036.
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // fmt chunk length 16, format 1 (PCM), 1 channel (mono).
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        // 16000 Hz sample rate; byte rate = 16000 samples × 2 bytes = 32000; block align 2 bytes;
        // 16 bits per sample.
        writer.Write(16000);
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        // 16000 zero bytes are 8000 samples of 16-bit mono audio, which is 0.5 s of silence at 16
        // kHz.
        writer.Write(new byte[dataSize]);
    }

    /// <summary>
    /// Used when verification could not run at all, so both flags are false and the generic
    /// "builtin-v1" id is used.
    /// </summary>
    private static AiProfileCandidateVerificationResult Failure(string reason) => new(false, false, "builtin-v1", [reason]);
}
