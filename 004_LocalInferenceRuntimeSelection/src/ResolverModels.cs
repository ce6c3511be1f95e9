/*
 * Records that System.Text.Json maps to and from a runtime resolver JSON document, each property
 * bound to a camelCase JSON name. The top-level document carries identifying metadata,
 * applicability, a resolution contract, a source catalog and a list of rules. Override and action
 * records give their optional fields null defaults, so JSON that omits them still deserializes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LocalInference.RuntimeSelection;

/// <summary>
/// The property: target puts each JsonPropertyName on the record's generated property rather than
/// the constructor parameter. System.Text.Json then matches each constructor parameter to the
/// property of the same name. GeneratedAt is the only nullable field here.
/// </summary>
public sealed record RuntimeResolverDocument(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("resolverId")] string ResolverId,
    [property: JsonPropertyName("runtimeId")] string RuntimeId,
    [property: JsonPropertyName("dataVersion")] string DataVersion,
    [property: JsonPropertyName("lifecycle")] string Lifecycle,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset? GeneratedAt,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("appliesToRuntime")] RuntimeApplicability AppliesToRuntime,
    [property: JsonPropertyName("resolutionContract")] ResolutionContract ResolutionContract,
    [property: JsonPropertyName("sourceCatalog")] IReadOnlyList<SourceReference> SourceCatalog,
    [property: JsonPropertyName("rules")] IReadOnlyList<RuntimeResolverRule> Rules);

/// <summary>
/// Only Type is required. MaxValue is a JsonElement, so it holds the raw JSON value, whether
/// number, string or object, without converting it.
/// </summary>
public sealed record RuntimeOverrideAction(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("backendFamily")] string? BackendFamily = null,
    [property: JsonPropertyName("runtimeFamilyId")] string? RuntimeFamilyId = null,
    [property: JsonPropertyName("priorityDelta")] int? PriorityDelta = null,
    [property: JsonPropertyName("feature")] string? Feature = null,
    [property: JsonPropertyName("path")] string? Path = null,
    [property: JsonPropertyName("maxValue")] JsonElement? MaxValue = null,
    [property: JsonPropertyName("gate")] RuntimeGate? Gate = null,
    [property: JsonPropertyName("warningCode")] string? WarningCode = null,
    [property: JsonPropertyName("reasonCode")] string? ReasonCode = null);

/// <summary>
/// When and Actions are required. The scheduling fields, ReviewAfter and ExpiresAt, and the
/// metadata fields default to null when absent.
/// </summary>
public sealed record RuntimeOverride(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("priority")] int Priority,
    [property: JsonPropertyName("when")] ResolverConditionExpression When,
    [property: JsonPropertyName("actions")] IReadOnlyList<RuntimeOverrideAction> Actions,
    [property: JsonPropertyName("severity")] string? Severity = null,
    [property: JsonPropertyName("reviewAfter")] DateOnly? ReviewAfter = null,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt = null,
    [property: JsonPropertyName("sourceRefs")] IReadOnlyList<string>? SourceRefs = null,
    [property: JsonPropertyName("notes")] IReadOnlyList<string>? Notes = null);
