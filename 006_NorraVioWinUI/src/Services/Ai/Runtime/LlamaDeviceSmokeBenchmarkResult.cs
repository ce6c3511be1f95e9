/*
 * Holds the outcome of one device test run as mutable values: completion, device identity, startup
 * time, throughput, and failure or recommendation text, with strings starting empty.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class LlamaDeviceSmokeBenchmarkResult
{
    public bool Completed { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public int StartupDurationMs { get; set; }
    public double TokensPerSecond { get; set; }
    public string FailureCategory { get; set; } = string.Empty;
    public string RecommendationReason { get; set; } = string.Empty;
}
