/*
 * Two policy documents with fixed JSON member names. Rules and instructors stay as raw JsonElement
 * values, so their inner shape is not bound here. JsonExtensionData collects any other top-level
 * member into AdditionalProperties rather than binding it to a property.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeRen.Repository.Contracts.Policies;

public sealed class ModelSelectionPolicyV1
{
    [JsonPropertyName("schemaVersion")]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("policyId")]
    public required string PolicyId { get; init; }

    [JsonPropertyName("rules")]
    public required IReadOnlyList<JsonElement> Rules { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalProperties { get; init; }
}

public sealed class PromptInstructorsPolicyV1
{
    [JsonPropertyName("schemaVersion")]
    public required int SchemaVersion { get; init; }

    [JsonPropertyName("policyId")]
    public required string PolicyId { get; init; }

    [JsonPropertyName("instructors")]
    public required IReadOnlyList<JsonElement> Instructors { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalProperties { get; init; }
}
