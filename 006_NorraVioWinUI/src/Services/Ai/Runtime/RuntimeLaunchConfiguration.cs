/*
 * Capture turns the launch-relevant llama.cpp settings into a JSON string, so that two
 * configurations can be compared as text. RuntimeSelectionService reads the shared configuration
 * object to decide which runtime executable a new inference process may start. It applies ordered
 * checks and returns a RuntimeResolution with a code and a message. SelectManualRuntimeAsync
 * probes a user-chosen executable, writes the outcome into that same configuration object, and
 * saves it. A failed probe is saved as Failed, so ResolveForProcessStart refuses that runtime
 * until it is validated again.
 */
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
namespace NorraVio.WinUI.Services.Ai.Runtime;
public static class RuntimeLaunchConfiguration
{
    /// <summary>
    /// Paths are converted to full paths and uppercased, so the same file written with different
    /// letter case produces identical JSON. For vision profiles Batch and UBatch are fixed at 0,
    /// which means changing the batch settings does not change the captured string for those
    /// profiles.
    /// </summary>
    public static string Capture(LlamaCppSettings settings, LlamaCppModelProfile profile, string? backend = null)
    {
        string executable = Path.GetFullPath(settings.ExecutablePath).ToUpperInvariant();
        // An empty or blank RuntimeFolder falls back to the directory of the executable path.
        string? runtimeFolder = string.IsNullOrWhiteSpace(settings.RuntimeFolder) ? Path.GetDirectoryName(settings.ExecutablePath) : settings.RuntimeFolder;
        return JsonSerializer.Serialize(new
        {
            Executable = executable,
            RuntimeFolder = runtimeFolder?.ToUpperInvariant(),
            Device = settings.SelectedDeviceId,
            Backend = backend,
            settings.Port,
            settings.GpuLayers,
            settings.Threads,
            Batch = profile.Modality == ModelModality.Vision ? 0 : settings.BatchSize,
            UBatch = profile.Modality == ModelModality.Vision ? 0 : settings.PhysicalBatchSize,
            settings.UseFlashAttention,
            settings.MaxConcurrentPredictions,
            settings.DisableReasoning,
            settings.UseMmap,
            settings.UseMlock,
            ExtraArguments = settings.ExtraArguments?.Trim()
        });
    }
}
public sealed record RuntimeResolution(
    bool Success,
    string RuntimePath,
    MachineAiRuntimeMode Mode,
    MachineAiBackend Backend,
    string Code,
    string Message);

/// <summary>
/// Holds no state of its own; every decision reads _configuration.Current at the time of the call.
/// </summary>
public sealed class RuntimeSelectionService : IRuntimeSelectionService
{
    private readonly IMachineAiConfigurationService _configuration;
    private readonly ILlamaRuntimeProbeService _probe;
    public RuntimeSelectionService(
        IMachineAiConfigurationService configuration,
        ILlamaRuntimeProbeService probe)
    {
        _configuration = configuration;
        _probe = probe;
    }
    /// <summary>
    /// Checks run in this order: configuration initialized, candidate file exists, runtime state
    /// Ready, then current validation evidence. The first check that fails decides the returned
    /// code.
    /// </summary>
    public RuntimeResolution ResolveForProcessStart()
    {
        if (!_configuration.IsInitialized)
        {
            return Failure(MachineAiRuntimeMode.Managed,
                "Runtime.ConfigurationUnavailable",
                "EldeNor is not configured. Open Automatic Model & Runtime Manager.");
        }
        MachineAiRuntimeConfiguration runtime = _configuration.Current.Runtime;
        // Manual mode starts the path the user configured; managed mode starts the effective path.
        string candidatePath = runtime.Mode == MachineAiRuntimeMode.Manual
            ? runtime.ConfiguredRuntimePath
            : runtime.EffectiveRuntimePath;
        if (string.IsNullOrWhiteSpace(candidatePath) ||
            !File.Exists(candidatePath))
        {
            string code = runtime.Mode == MachineAiRuntimeMode.Manual
                ? "Runtime.ManualOverrideMissing"
                : "Runtime.ManagedRuntimeMissing";
            string message = runtime.Mode == MachineAiRuntimeMode.Manual
                ? "The manually selected runtime is missing. Recheck it, choose another runtime, or explicitly switch to the recommended managed runtime."
                : "The managed runtime is missing. Open Automatic Model & Runtime Manager and repair the installation.";
            return Failure(
                runtime.Mode, code, message,
                candidatePath, runtime.Backend);
        }
        if (runtime.State != MachineAiComponentState.Ready)
        {
            string message = runtime.Mode == MachineAiRuntimeMode.Manual
                ? "The manual runtime override has not passed validation. It will not be replaced automatically."
                : "The managed runtime has not passed validation. Repair or validate it before starting AI.";
            return Failure(
                runtime.Mode, "Runtime.NotValidated",
                message, candidatePath, runtime.Backend);
        }
        // The evidence check also applies in managed mode whenever a manual text validation
        // identity has been recorded.
        if (runtime.Mode == MachineAiRuntimeMode.Manual ||
            !string.IsNullOrEmpty(_configuration.Current.LlamaCppSettings.ManualTextValidationRuntimeIdentity))
        {
            if (!TextAiSetupService.HasCurrentEvidence(_configuration.Current.LlamaCppSettings))
            {
                return Failure(runtime.Mode, "Runtime.ValidationEvidenceStale", "The selected runtime or GGUF model changed after verification. Run Verify & Use again.", candidatePath, runtime.Backend);
            }
        }
        // On success the path is returned as a full path, so a relative configured path is
        // resolved against the current directory.
        return new RuntimeResolution(
            true, Path.GetFullPath(candidatePath),
            runtime.Mode, runtime.Backend, "Runtime.Resolved",
            runtime.Mode == MachineAiRuntimeMode.Manual
                ? "Using validated manual runtime override."
                : "Using validated managed runtime.");
    }
    /// <summary>
    /// Initializes the configuration if needed, then probes the executable. The probe result is
    /// saved whether it passed or failed.
    /// </summary>
    public async Task<RuntimeResolution> SelectManualRuntimeAsync(
        string runtimePath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (!_configuration.IsInitialized)
        {
            MachineAiConfigurationInitializationResult initialization = await _configuration.InitializeAsync(cancellationToken);
            if (!initialization.Success)
            {
                return Failure(MachineAiRuntimeMode.Manual,
                    initialization.Code, initialization.Message);
            }
        }
        LlamaRuntimeProbeResult probe = await _probe.ProbeAsync(runtimePath, timeout, cancellationToken);
        MachineAiConfiguration configuration = _configuration.Current;
        configuration.LlamaCppSettings.ExecutablePath = probe.RuntimePath;
        // When the probe reports no path, the existing RuntimeFolder is kept. Otherwise it becomes
        // the executable's directory, or stays unchanged if that directory is null.
        configuration.LlamaCppSettings.RuntimeFolder = string.IsNullOrWhiteSpace(probe.RuntimePath)
            ? configuration.LlamaCppSettings.RuntimeFolder
            : Path.GetDirectoryName(probe.RuntimePath) ?? configuration.LlamaCppSettings.RuntimeFolder;
        configuration.LlamaCppSettings.ExecutablePathSource = LocalPathSource.ManualOverride;
        configuration.Runtime.Mode = MachineAiRuntimeMode.Manual;
        configuration.Runtime.ConfiguredRuntimePath = probe.RuntimePath;
        configuration.Runtime.EffectiveRuntimePath = probe.RuntimePath;
        configuration.Runtime.Version = probe.Version;
        configuration.Runtime.Backend = probe.Backend;
        configuration.Runtime.DetectedDevices = string.Join(
            Environment.NewLine, probe.Devices);
        // LastValidatedAtUtc is updated on every probe, while LastSuccessfulHealthCheckUtc is
        // updated only on success.
        configuration.Runtime.LastValidatedAtUtc = DateTimeOffset.UtcNow;
        configuration.Runtime.State = probe.Success
            ? MachineAiComponentState.Ready
            : MachineAiComponentState.Failed;
        configuration.Runtime.LastErrorCategory = probe.ErrorCategory;
        configuration.Runtime.LastError = probe.Success ? "" : probe.Message;
            if (probe.Success) configuration.Runtime.LastSuccessfulHealthCheckUtc = DateTimeOffset.UtcNow;
        MachineAiConfigurationSaveResult save = await _configuration.UpdateAsync(configuration, cancellationToken);
        // A failed save is reported with the save's code and message, even when the probe itself
        // passed.
        if (!save.Success) return Failure(MachineAiRuntimeMode.Manual, save.Code, save.Message, probe.RuntimePath, probe.Backend);
        // Success here mirrors probe.Success. A failed probe returns the probe's own message under
        // the code Runtime.ManualOverrideInvalid.
        return new RuntimeResolution(
            probe.Success, probe.RuntimePath,
            MachineAiRuntimeMode.Manual, probe.Backend,
            probe.Success ? "Runtime.ManualOverrideValidated" : "Runtime.ManualOverrideInvalid",
            probe.Success
                ? "The manual runtime override was validated and will be used by the next inference process."
                : probe.Message);
    }
    /// <summary>
    /// Path defaults to empty and backend to Unknown for failures that happen before any runtime
    /// path is known.
    /// </summary>
    private static RuntimeResolution Failure(
        MachineAiRuntimeMode mode,
        string code,
        string message,
        string path = "",
         MachineAiBackend backend = MachineAiBackend.Unknown)
    {
        return new RuntimeResolution(
            false, path, mode, backend, code, message);
    }
    private static bool IdentityMatches(string path, string expected)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(expected)) return false;
        try
        {
            var info = new FileInfo(path);
            string current = info.Exists ? $"{Path.GetFullPath(path)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : string.Empty;
            return string.Equals(current, expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
            (
            Exception ex
            )
        when
        (
            ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException
        )
        { return false; }
    }
}
