/*
 * Records the configured and observed llama.cpp runtime and makes its paths and state agree with
 * the LlamaCppSettings passed to Normalize, writing the result back into those settings. The other
 * types are plain data holders for model installations, capability bindings and profile
 * components. They have no behavior of their own, and MachineAiConfiguration reads the
 * installation fields in HasCompletedSetup.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.Models;

namespace NorraVio.WinUI.Models.Ai.Runtime;

/// <summary>
/// Configured and runtime-observed llama.cpp execution state. Legacy llama.cpp execution
/// settings remain as a compatibility mirror; the configured path is canonical.
/// </summary>
public sealed class MachineAiRuntimeConfiguration
{
    public int RepositoryGeneration { get; set; } = 1;
    public string RuntimeId { get; set; } = "";
    public string Product { get; set; } = "llama.cpp";
    public string Version { get; set; } = "";
    public MachineAiRuntimeMode Mode { get; set; }
    public MachineAiBackend Backend { get; set; }
    public string ConfiguredRuntimePath { get; set; } = "";
    public string EffectiveRuntimePath { get; set; } = "";
    public string RunningRuntimePath { get; set; } = "";
    public string InstallSource { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string IntegrityStatus { get; set; } = "Unknown";
    public MachineAiComponentState State { get; set; }
    public string DetectedDevices { get; set; } = "";
    public int? RunningProcessId { get; set; }
    public DateTimeOffset? LastValidatedAtUtc { get; set; }
    public DateTimeOffset? LastSuccessfulHealthCheckUtc { get; set; }
    public string LastErrorCategory { get; set; } = "";
    public string LastError { get; set; } = "";

    /// <summary>
    /// Changes both this instance and settings, and settings must not be null. The configured path
    /// falls back to settings.ExecutablePath. Blank configured paths give NotConfigured, and
    /// Unknown becomes ConfiguredUnverified.
    /// </summary>
    public MachineAiRuntimeConfiguration Normalize(LlamaCppSettings settings)
    {
        ConfiguredRuntimePath = NormalizePath(ConfiguredRuntimePath);
        if (string.IsNullOrWhiteSpace(ConfiguredRuntimePath))
        {
            ConfiguredRuntimePath = NormalizePath(settings.ExecutablePath);
        }

        // The mode is only raised to Manual here and never lowered from it.
        Mode = settings.ExecutablePathSource == LocalPathSource.ManualOverride ? MachineAiRuntimeMode.Manual : Mode;
        // In Manual mode the effective path always follows the configured one. Otherwise an
        // existing effective path is kept, and a blank one takes the configured path.
        EffectiveRuntimePath = Mode == MachineAiRuntimeMode.Manual
            ? ConfiguredRuntimePath
            : NormalizePath(string.IsNullOrWhiteSpace(EffectiveRuntimePath) ? ConfiguredRuntimePath : EffectiveRuntimePath);
        RunningRuntimePath = NormalizePath(RunningRuntimePath);
        // A null value compares false and stays null. Values such as 0 or -3 are cleared to null.
        if (RunningProcessId <= 0)
        {
            RunningProcessId = null;
        }
        // When a configured path exists, any state other than Unknown is left unchanged.
        if (string.IsNullOrWhiteSpace(ConfiguredRuntimePath))
        {
            State = MachineAiComponentState.NotConfigured;
            EffectiveRuntimePath = "";
        }
        else if (State == MachineAiComponentState.Unknown)
        {
            State = MachineAiComponentState.ConfiguredUnverified;
        }

        // The settings are overwritten even with "" when no path is configured. For a configured
        // path such as "C:\rt\llama-server.exe", the folder becomes "C:\rt". A root path, where
        // GetDirectoryName returns null, keeps the old folder.
        settings.ExecutablePath = ConfiguredRuntimePath;
        settings.RuntimeFolder = string.IsNullOrWhiteSpace(ConfiguredRuntimePath)
            ? settings.RuntimeFolder
            : Path.GetDirectoryName(ConfiguredRuntimePath) ?? settings.RuntimeFolder;
        settings.ExecutablePathSource = Mode == MachineAiRuntimeMode.Manual ? LocalPathSource.ManualOverride : settings.ExecutablePathSource;
        return this;
    }

    /// <summary>
    /// Blank input returns "". A relative path is resolved against the current working directory.
    /// Malformed paths that raise the three caught exception types come back trimmed but
    /// unresolved, and other exceptions propagate.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }
        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }
}

/// <summary>
/// HasCompletedSetup uses State, LocalPath and Sha256 to decide whether an installed model counts
/// as ready.
/// </summary>
public sealed class MachineAiModelInstallation
{
    public int RepositoryGeneration { get; set; } = 1;
    public string AssetId { get; set; } = "";
    public string Capability { get; set; } = "";
    public string Version { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long FileSize { get; set; }
    public bool Managed { get; set; }
    public MachineAiComponentState State { get; set; }
    public string ProjectorPath { get; set; } = "";
    public string LastErrorCategory { get; set; } = "";
    public string LastError { get; set; } = "";
}

public sealed class MachineAiCapabilityBinding
{
    public string Capability { get; set; } = "";
    public string ExecutionProfileId { get; set; } = "";
    public string ExecutionProfileVersion { get; set; } = "";
    public string ModelAssetId { get; set; } = "";
    public string RuntimeId { get; set; } = "";
    public string StartArguments { get; set; } = "";
    public MachineAiBindingAuthority Authority { get; set; }
    public MachineAiComponentState State { get; set; }
    public DateTimeOffset? LastSuccessfulHealthCheckUtc { get; set; }
}

/// <summary>
/// Because this is a record with init-only properties, two instances are equal when all eight
/// strings match.
/// </summary>
public sealed record MachineAiProfileComponentBinding
{
    public string ComponentId { get; init; } = "";
    public string ComponentRole { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string PackageVersion { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string InstallationReceiptId { get; init; } = "";
    public string ExportId { get; init; } = "";
}
