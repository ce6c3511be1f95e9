/*
 * Immutable policy records whose open-ended values stay as raw System.Text.Json elements.
 */
using System.Text.Json;

namespace LocalInference.RuntimeSelection;

/// <summary>
/// Recursive: a condition nests further conditions through All, Any and Not, each optional and null
/// by default.
/// </summary>
public sealed record ResolverConditionExpression(
    string? Path = null,
    string? Op = null,
    JsonElement? Value = null,
    IReadOnlyList<ResolverConditionExpression>? All = null,
    IReadOnlyList<ResolverConditionExpression>? Any = null,
    ResolverConditionExpression? Not = null);

public sealed record RuntimeGate(
    string Type,
    bool? Required = null,
    string? FailureDisposition = null,
    IReadOnlyDictionary<string, JsonElement>? Config = null,
    string? ReasonCode = null);
