/*
 * Starts the LlamaServerStandIn executable with llama-server's command line in a temp work folder,
 * then polls its health endpoint until it answers with success, the process exits, or 30 seconds
 * pass. The constructor is private, so StartAsync creates every instance. It writes the model
 * file, reserves a port, wires stdout and stderr into a locked buffer before starting, and
 * disposes the instance if the wait fails. Dispose kills the process tree and removes the work
 * folder. The static helpers also serve app settings that need only a path or a port.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorraVio.Tests.Support;

/// <summary>
/// Runs stubs/LlamaServerStandIn, the stand-in for llama.cpp's llama-server, the way the app
/// starts llama-server: its executable with --model, --host 127.0.0.1, a free --port and
/// --ctx-size. The test project builds the stand-in through a ProjectReference without
/// referencing its assembly; its output is found under the repository's stubs folder.
/// </summary>
public sealed class LlamaServerStandInProcess : IDisposable
{
    private const string StandInName = "LlamaServerStandIn";
    /// <summary>
    /// Collects both output streams and doubles as the lock, because the output events can fire
    /// while a test reads Output.
    /// </summary>
    private readonly StringBuilder _output = new();
    private readonly string _workDirectory;

    private LlamaServerStandInProcess(Process process, int port, string modelPath, string workDirectory)
    {
        Process = process;
        Port = port;
        ModelPath = modelPath;
        _workDirectory = workDirectory;
    }

    public Process Process { get; }

    public int Port { get; }

    /// <summary>
    /// An empty .gguf file: the stand-in, like llama-server, only starts when the model file exists.
    /// </summary>
    public string ModelPath { get; }

    public Uri BaseAddress => new($"http://127.0.0.1:{Port}/");

    /// <summary>
    /// The base URL an OpenAI-compatible provider (LMStudioProvider) is pointed at.
    /// </summary>
    public string OpenAiBaseUrl => $"http://127.0.0.1:{Port}/v1";

    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    /// <summary>
    /// The stand-in's executable (apphost), the path to put into the app's llama-server settings.
    /// </summary>
    public static string ExecutablePath => StandInExecutable.Find(StandInName);

    public static async Task<LlamaServerStandInProcess> StartAsync(int contextSize = 8192, IEnumerable<string>? extraArguments = null, CancellationToken cancellationToken = default)
    {
        var executable = ExecutablePath;
        var workDirectory = Path.Combine(Path.GetTempPath(), "NorraVio-llama-standin-" + Guid.NewGuid().ToString("N"));
        var modelPath = CreateModelFile(workDirectory);
        var port = ReserveLoopbackPort();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // ArgumentList passes each item as its own argument, so a model path with spaces stays
        // whole. Numbers use the invariant culture, and extra arguments come after --ctx-size.
        foreach (var argument in new[] { "--model", modelPath, "--host", IPAddress.Loopback.ToString(), "--port", port.ToString(CultureInfo.InvariantCulture), "--ctx-size", contextSize.ToString(CultureInfo.InvariantCulture) }.Concat(extraArguments ?? []))
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        var standIn = new LlamaServerStandInProcess(process, port, modelPath, workDirectory);
        // Handlers are attached before Start and reading begins after it. A null Data marks the
        // end of a stream, and Append drops it.
        process.OutputDataReceived += (_, line) => standIn.Append(line.Data);
        process.ErrorDataReceived += (_, line) => standIn.Append(line.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await standIn.WaitForHealthAsync(cancellationToken).ConfigureAwait(false);
            return standIn;
        }
        catch
        {
            // The caller never receives the instance on failure, so disposing here kills the
            // process and deletes the folder before the exception propagates.
            standIn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes an empty model file in its own folder, for settings that need a model path that exists.
    /// </summary>
    public static string CreateModelFile(string directory, string fileName = "stand-in-model.gguf")
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        File.WriteAllBytes(path, []);
        return path;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The listener stops before returning so
    /// the server can bind that port.
    /// </summary>
    public static int ReserveLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    public void Dispose()
    {
        try
        {
            // HasExited and Kill can throw InvalidOperationException when no process is running,
            // which is swallowed. WaitForExit caps the wait at 5000 ms.
            if (!Process.HasExited)
            {
                Process.Kill(entireProcessTree: true);
                Process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }

        Process.Dispose();
        try
        {
            Directory.Delete(_workDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private async Task WaitForHealthAsync(CancellationToken cancellationToken)
    {
        using var client = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            // Checked first on each pass, so a crash reports its exit code and captured output at
            // once instead of waiting out the deadline.
            if (Process.HasExited)
            {
                throw new InvalidOperationException($"The llama-server stand-in exited with code {Process.ExitCode}: {Output}");
            }

            try
            {
                // Each attempt may take up to 2 s and repeats every 100 ms. Refused connections,
                // per-request timeouts while the token is not cancelled, and non-success statuses
                // all mean the server is not up yet. A cancelled token ends the wait.
                using var response = await client.GetAsync("health", cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException("The llama-server stand-in did not report healthy within 30 s: " + Output);
    }

    private void Append(string? line)
    {
        if (line is null)
        {
            return;
        }

        lock (_output)
        {
            _output.AppendLine(line);
        }
    }
}
