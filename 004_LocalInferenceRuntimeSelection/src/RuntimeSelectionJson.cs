using System.Text.Json;
using System.Text.Json.Serialization;

namespace LocalInference.RuntimeSelection;

/// <summary>Canonical deterministic JSON settings for selection artifacts.</summary>
public static class RuntimeSelectionJson
{
    /// <summary>Gets canonical serializer options.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    /// <summary>Deserializes a selection artifact.</summary>
    public static T Deserialize<T>(string json) where T : class =>
        JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidPolicyDocumentException("Document deserialized to null.");

    /// <summary>Serializes a selection artifact.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
