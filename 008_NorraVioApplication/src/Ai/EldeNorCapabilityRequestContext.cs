/*
 * Holds the flags and input estimates for one capability request, plus optional delegates to
 * prepare and execute the operation. It only carries data and makes no decisions.
 */
namespace NorraVio.Application.Ai;

public sealed class EldeNorCapabilityRequestContext
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each context gets its own id unless
    /// one is set.
    /// </summary>
    public string WorkloadId { get; init; } = Guid.NewGuid().ToString("N");

    public string Purpose { get; init; } = string.Empty;

    /// <summary>
    /// LocalOnly and ConfiguredProviderIsLocal default to true, while every Allow flag defaults to
    /// false.
    /// </summary>
    public bool LocalOnly { get; init; } = true;

    public bool AllowExternalProvider { get; init; }

    public bool AllowCloudRouting { get; init; }

    public bool AllowProviderFallback { get; init; }

    public bool AllowSilentModelDownload { get; init; }

    public bool AllowSilentDeviceChange { get; init; }

    public bool ConfiguredProviderIsLocal { get; init; } = true;

    public bool ContainsStudentData { get; init; }

    public bool PrivacyPassCompleted { get; init; }

    public bool ContainsSensitiveStudentSupportData { get; init; }

    /// <summary>
    /// Nullable, so a caller that never sets it leaves it null, which is distinct from false.
    /// </summary>
    public bool? RequestedBackendAvailable { get; init; }

    public long EstimatedInputBytes { get; init; }

    public int EstimatedInputTokens { get; init; }

    public Func<CancellationToken, Task>? PrepareOperationAsync { get; init; }

    public Func<CancellationToken, Task<object>>? ExecuteOperationAsync { get; init; }
}
