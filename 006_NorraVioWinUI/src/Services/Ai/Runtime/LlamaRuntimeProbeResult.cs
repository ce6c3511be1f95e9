using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// What probing a llama-server executable found. ErrorCategory is empty on success and a stable
/// code (RuntimeMissing, RuntimeStartFailed, RuntimeVersionUnreadable, RuntimeProbeTimeout) otherwise.
/// </summary>
public sealed class LlamaRuntimeProbeResult
{
    public bool Success { get; set; }
    public string RuntimePath { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public MachineAiBackend Backend { get; set; }
    public IReadOnlyList<string> Devices { get; set; } = Array.Empty<string>();
    public string ErrorCategory { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
