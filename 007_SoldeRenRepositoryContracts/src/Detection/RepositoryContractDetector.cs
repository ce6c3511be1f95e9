/*
 * Classifies a UTF-8 JSON document as exactly one repository contract kind by its top-level member
 * names. The input first goes through RepositoryJson.Deserialize, so malformed JSON or a
 * duplicated member anywhere fails before any shape test. Catalog, model and runtime need all of
 * their listed members. A publication needs exactly its four members. The two policies need a
 * schemaVersion of 1, a matching policyId and an array member. Zero matches, or more than one,
 * raise RepositoryContractDetectionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using SoldeRen.Repository.Contracts.Serialization;

namespace SoldeRen.Repository.Contracts.Detection;

public static class RepositoryContractDetector
{
    /// <summary>
    /// The catalog, model and runtime lists are required member sets, matched case-sensitively;
    /// extra members do not stop a match.
    /// </summary>
    private static readonly string[] CatalogMembers = { "schemaVersion", "revision", "productId", "models", "runtimes", "policies" };
    private static readonly string[] ModelMembers = { "schemaVersion", "packageId", "displayName", "capabilities", "runtimeFamily", "requirements", "artifacts" };
    private static readonly string[] RuntimeMembers = { "schemaVersion", "packageId", "displayName", "runtimeFamily", "runtimeVersion", "platform", "architecture", "backend", "entryPoints", "artifact" };
    /// <summary>
    /// This list must equal the object's member set exactly, so a publication with a fifth member
    /// is not detected.
    /// </summary>
    private static readonly string[] PublicationMembers = { "publicationId", "productId", "revision", "createdAt" };

    public static RepositoryContractKind Detect(ReadOnlySpan<byte> utf8Json)
    {
        var value = RepositoryJson.Deserialize<JsonElement>(utf8Json);
        if (value.ValueKind != JsonValueKind.Object)
            throw new RepositoryContractDetectionException("A repository contract must be a JSON object.");

        var matches = new List<RepositoryContractKind>(2);
        if (HasMembers(value, CatalogMembers)) matches.Add(RepositoryContractKind.Catalog);
        if (HasMembers(value, ModelMembers)) matches.Add(RepositoryContractKind.Model);
        if (HasMembers(value, RuntimeMembers)) matches.Add(RepositoryContractKind.Runtime);
        if (HasExactMembers(value, PublicationMembers)) matches.Add(RepositoryContractKind.Publication);
        if (IsPolicy(value, "model-selection-v1", "rules")) matches.Add(RepositoryContractKind.ModelSelectionPolicy);
        if (IsPolicy(value, "prompt-instructors-v1", "instructors")) matches.Add(RepositoryContractKind.PromptInstructorsPolicy);

        // Example: an object carrying every catalog member and every model member yields two
        // matches and is rejected as ambiguous; it is not resolved by check order.
        return matches.Count switch
        {
            0 => throw new RepositoryContractDetectionException("JSON does not match an authoritative repository contract kind."),
            1 => matches[0],
            _ => throw new RepositoryContractDetectionException("JSON ambiguously matches more than one repository contract kind.")
        };
    }

    public static RepositoryContractKind Detect(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return Detect(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Turns JSON syntax failures, duplicate-member failures and detection failures into false; any
    /// other exception type still propagates.
    /// </summary>
    public static bool TryDetect(ReadOnlySpan<byte> utf8Json, out RepositoryContractKind kind)
    {
        try
        {
            kind = Detect(utf8Json);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or RepositoryContractDetectionException)
        {
            // Model is only a filler for the out value, so callers should read kind only when the
            // method returns true.
            kind = RepositoryContractKind.Model;
            return false;
        }
    }

    private static bool HasMembers(JsonElement value, IEnumerable<string> names) =>
        names.All(name => value.TryGetProperty(name, out _));

    private static bool HasExactMembers(JsonElement value, IEnumerable<string> names)
    {
        var expected = names.ToHashSet(StringComparer.Ordinal);
        // Duplicates were already rejected during Deserialize, so set equality here matches member
        // names one to one.
        var actual = value.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        return actual.SetEquals(expected);
    }

    /// <summary>
    /// A schemaVersion of 1.5, or one outside Int32 range, fails TryGetInt32, so the object is not
    /// treated as a policy.
    /// </summary>
    private static bool IsPolicy(JsonElement value, string policyId, string collectionMember) =>
        value.TryGetProperty("schemaVersion", out var schemaVersion) && schemaVersion.ValueKind == JsonValueKind.Number && schemaVersion.TryGetInt32(out var parsedSchemaVersion) && parsedSchemaVersion == 1 &&
        value.TryGetProperty("policyId", out var actualPolicyId) && actualPolicyId.ValueKind == JsonValueKind.String && string.Equals(actualPolicyId.GetString(), policyId, StringComparison.Ordinal) &&
        value.TryGetProperty(collectionMember, out var collection) && collection.ValueKind == JsonValueKind.Array;
}

public sealed class RepositoryContractDetectionException : Exception
{
    public RepositoryContractDetectionException(string message) : base(message)
    {
    }
}
