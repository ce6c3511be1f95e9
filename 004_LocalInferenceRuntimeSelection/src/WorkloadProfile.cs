namespace LocalInference.RuntimeSelection;

/// <summary>
/// Model-agnostic workload profile used to evaluate compatibility against
/// a <see cref="RuntimeDescriptor"/> without encoding any per-model logic.
/// </summary>
public sealed record WorkloadProfile(
    int SchemaVersion,
    string WorkloadId,
    string RuntimeId,
    string? ModelFamily = null,
    string? ModelPackageId = null,
    string? ModelClass = null,
    string? Quantization = null,
    long? EstimatedWeightsBytes = null,
    long? EstimatedCacheBytes = null,
    int? ContextTokens = null,
    int? BatchSize = null,
    int? ImageWidth = null,
    int? ImageHeight = null,
    IReadOnlyList<string>? RequiredFeatures = null,
    IReadOnlyList<string>? PreferredFeatures = null,
    IReadOnlyList<string>? TensorTypes = null,
    string? LatencyClass = null);
