/*
 * Declares immutable records for benchmark measurements and gate outcomes. Every gate returns a
 * GateEvaluationResult, and its Details text is optional.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LocalInference.RuntimeSelection;

public sealed record RuntimeBenchmarkResult(
    string RuntimeFamilyId,
    string DeviceId,
    string WorkloadClass,
    string Metric,
    double? Value,
    double? Baseline,
    double? RelativeImprovement,
    DateTimeOffset Timestamp,
    RuntimeBenchmarkStatus Status,
    string ReasonCode,
    string? Details = null,
    string? Fingerprint = null);

public sealed record GateEvaluationResult(
    GateEvaluationState State,
    string ReasonCode,
    string? Details = null);
