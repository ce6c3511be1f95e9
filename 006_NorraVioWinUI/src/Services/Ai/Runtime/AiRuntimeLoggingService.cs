/*
 * Appends timestamped, tab-separated lines to rotating log files in the folder named by the
 * machine's llama.cpp settings. Each public method reads the current settings and checks whether
 * its entry is enabled. It then flattens its input into one line through Sanitize and hands the
 * line to AppendLineAsync. Runtime events, audio diagnostics and request metadata each have their
 * own settings flag, while OCR diagnostics, provider errors and runtime issues are written
 * whenever they are called. All writes from every instance pass through one static semaphore, and
 * the listed file-system exceptions are swallowed so that logging does not fail the caller.
 */
using System.Globalization;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRuntimeLoggingService(IMachineAiConfigurationService machineConfiguration) : IRuntimeLoggingService
{
    public const string OcrDiagnosticsLogFileName = "ai-ocr-diagnostics.log";
    public const string AudioDiagnosticsLogFileName = "ai-audio-diagnostics.log";
    /// <summary>
    /// Because the gate is static, it serializes every append across all instances and all log
    /// files, so size checks, rotation and appends never interleave.
    /// </summary>
    private static readonly SemaphoreSlim AppendGate = new(1, 1);
    private readonly IMachineAiConfigurationService _machineConfiguration = machineConfiguration;

    public Task LogRuntimeEventAsync(string message, CancellationToken cancellationToken = default)
    {
        // Settings are read again on every call, so a change to a logging flag takes effect on the
        // next entry without recreating the service.
        var settings = GetMachineSettings();
        return settings.EnableRuntimeLogging
            ? AppendLineAsync(settings, "ai-runtime.log", $"runtime\t{Sanitize(message)}", cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// No settings flag is checked here, so OCR diagnostics are appended whenever this method is
    /// called.
    /// </summary>
    public Task LogOcrDiagnosticAsync(string message, CancellationToken cancellationToken = default)
        => AppendLineAsync(GetMachineSettings(), OcrDiagnosticsLogFileName, Sanitize(message), cancellationToken);

    public Task LogAudioDiagnosticAsync(string message, CancellationToken cancellationToken = default)
    {
        var settings = GetMachineSettings();
        return settings.EnableAudioDiagnosticsLogging
            ? AppendLineAsync(settings, AudioDiagnosticsLogFileName, Sanitize(message), cancellationToken)
            : Task.CompletedTask;
    }

    public Task LogRequestMetadataAsync(AiRequestLogMetadata metadata, CancellationToken cancellationToken = default)
    {
        var settings = GetMachineSettings();
        if (!settings.EnableRequestMetadataLogging)
        {
            return Task.CompletedTask;
        }

        // Columns are in a fixed order, and every nullable value becomes an empty column instead
        // of being left out, so each request line has the same number of tab-separated fields and
        // can be split by position. Numbers use the invariant culture so their separators don't
        // change with the machine locale. The "0.##" format keeps at most two decimals, so 12.345
        // becomes 12.35 and 10.0 becomes 10.
        var line = string.Join(
            '\t',
            "request",
            Sanitize(metadata.TaskKind),
            Sanitize(metadata.Provider),
            metadata.RequestedModelTier?.ToString() ?? string.Empty,
            metadata.ModelTier?.ToString() ?? string.Empty,
            metadata.FallbackUsed ? "fallback" : "direct",
            Sanitize(metadata.FallbackReason),
            metadata.AutomaticPerformanceRoutingAllowed ? "auto-performance-allowed" : "auto-performance-disabled",
            metadata.PerformanceRoutingSuppressed ? "performance-suppressed" : "performance-not-suppressed",
            Sanitize(metadata.PerformanceRoutingSuppressedReason),
            metadata.ContextEscalationUsed ? "context-escalated" : "context-direct",
            metadata.OriginalRequestedContextSize.ToString(CultureInfo.InvariantCulture),
            metadata.ContextReloadOccurred ? "context-reload" : "no-context-reload",
            metadata.PreviousContextSize.ToString(CultureInfo.InvariantCulture),
            metadata.NewContextSize.ToString(CultureInfo.InvariantCulture),
            Sanitize(metadata.RuntimePhase),
            metadata.RuntimeOperationElapsedMs.ToString(CultureInfo.InvariantCulture),
            metadata.RequestedMaxTokens.ToString(CultureInfo.InvariantCulture),
            metadata.ModelSwitchDurationMs.ToString(CultureInfo.InvariantCulture),
            Sanitize(metadata.ModelFileName),
            metadata.ContextSize.ToString(CultureInfo.InvariantCulture),
            metadata.DurationMs.ToString(CultureInfo.InvariantCulture),
            metadata.Success ? "success" : "failure",
            metadata.PromptTokenEstimate.ToString(CultureInfo.InvariantCulture),
            metadata.OutputTokenEstimate.ToString(CultureInfo.InvariantCulture),
            metadata.TotalTokenEstimate.ToString(CultureInfo.InvariantCulture),
            metadata.PromptTokensPerSecond?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty,
            metadata.GenerationTokensPerSecond?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty,
            Sanitize(metadata.DeviceBackend),
            Sanitize(metadata.DeviceId),
            Sanitize(metadata.DeviceName));
        return AppendLineAsync(settings, "ai-requests.log", line, cancellationToken);
    }

    /// <summary>
    /// Shares ai-runtime.log with runtime events, but unlike them it is written even when
    /// EnableRuntimeLogging is off.
    /// </summary>
    public Task LogProviderErrorAsync(string providerName, string message, CancellationToken cancellationToken = default)
        => AppendLineAsync(GetMachineSettings(), "ai-runtime.log", $"provider-error\t{Sanitize(providerName)}\t{Sanitize(message)}", cancellationToken);

    public Task LogRuntimeIssueAsync(AiRuntimeIssueLogMetadata metadata, CancellationToken cancellationToken = default)
    {
        var settings = GetMachineSettings();
        // Uses the same fixed-column rule as request lines, with a missing process id written as
        // an empty column, and it is not gated by any settings flag.
        var line = string.Join(
            '\t',
            "runtime-issue",
            Sanitize(metadata.Provider),
            Sanitize(metadata.EventType),
            metadata.RequestedModelTier?.ToString() ?? string.Empty,
            metadata.ModelTier?.ToString() ?? string.Empty,
            Sanitize(metadata.ModelFileName),
            metadata.ContextSize.ToString(CultureInfo.InvariantCulture),
            metadata.Port.ToString(CultureInfo.InvariantCulture),
            metadata.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            metadata.TimeoutSeconds.ToString(CultureInfo.InvariantCulture),
            metadata.DurationMs.ToString(CultureInfo.InvariantCulture),
            Sanitize(metadata.RuntimeStatus),
            Sanitize(metadata.FallbackReason),
            Sanitize(metadata.LastIssueSummary),
            Sanitize(metadata.OcrRequestId),
            Sanitize(metadata.DeviceBackend),
            Sanitize(metadata.DeviceId),
            Sanitize(metadata.DeviceName));
        return AppendLineAsync(settings, "ai-runtime.log", line, cancellationToken);
    }

    /// <summary>
    /// Before the machine configuration is initialized, a default-constructed settings object is
    /// used, so its defaults decide the flags and the logs folder for early entries.
    /// </summary>
    private LlamaCppSettings GetMachineSettings()
        => _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.LlamaCppSettings.Normalize()
            : new LlamaCppSettings();

    private static async Task AppendLineAsync(LlamaCppSettings settings, string fileName, string message, CancellationToken cancellationToken)
    {
        // Records whether WaitAsync succeeded. If the wait is cancelled, the gate was never taken,
        // and releasing it in finally would return a slot the semaphore never handed out.
        var entered = false;
        try
        {
            // Cancellation, either here or during the append, is not matched by the catch filter,
            // so OperationCanceledException reaches the caller.
            await AppendGate.WaitAsync(cancellationToken);
            entered = true;
            Directory.CreateDirectory(settings.LogsFolder);
            var path = Path.Combine(settings.LogsFolder, fileName);
            // Rotation starts once the file exceeds 2_097_152 bytes (2 MiB): existing copies shift
            // up by one before the new line is written, and at most three old copies are kept.
            if (File.Exists(path) && new FileInfo(path).Length > 2_097_152L)
            {
                // Runs from highest to lowest so that no copy is overwritten before it has moved.
                // With index 3, path.2 replaces the oldest copy at path.3; then path.1 moves to
                // path.2; then the live file moves to path.1, and the append below starts a fresh
                // file.
                for (var index = 3; index >= 1; index--)
                {
                    var source = index == 1 ? path : $"{path}.{index - 1}";
                    if (File.Exists(source))
                    {
                        File.Move(source, $"{path}.{index}", overwrite: true);
                    }
                }
            }

            // Each entry starts with the current UTC time in round-trip "O" format, followed by a
            // tab and the message, and ends with the platform newline.
            var line = $"{DateTimeOffset.UtcNow:O}\t{message}{Environment.NewLine}";
            await File.AppendAllTextAsync(path, line, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Logging must never interrupt AI.
        }
        finally
        {
            // Release happens only after a successful wait, so a cancelled wait cannot raise the
            // semaphore count.
            if (entered)
            {
                AppendGate.Release();
            }
        }
    }

    /// <summary>
    /// Null becomes empty, and CR, LF and tab become spaces so a value can neither start a new
    /// entry nor shift columns; the ends are then trimmed, so "a\tb\n" becomes "a b".
    /// </summary>
    private static string Sanitize(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
}
