namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Compatibility bridge for the historical process-wide line/path runtime
/// selector. High-level workloads must use their typed role/capability runtime
/// contract; this interface stays for fixed-line managers during migration.
/// </summary>
public interface IRuntimeSelectionService
{
    /// <summary>
    /// Takes no arguments, unlike the manual path, which probes a given runtime path within a
    /// timeout.
    /// </summary>
    RuntimeResolution ResolveForProcessStart();

    Task<RuntimeResolution> SelectManualRuntimeAsync(
        string runtimePath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
