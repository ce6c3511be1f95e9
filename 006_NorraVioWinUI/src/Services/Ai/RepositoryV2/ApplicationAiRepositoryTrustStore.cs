/*
 * Loads a JSON trust document from a file once, at construction, and turns each anchor into an
 * AiRepositoryTrustedKey whose public key is decoded from Base64. The resulting array goes to an
 * inner AiRepositoryTrustStore, and both TryResolve overloads forward to it unchanged, so this
 * wrapper never rereads the file. JSON, Base64, schema and argument errors all surface as one
 * InvalidDataException that keeps the original cause.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed class ApplicationAiRepositoryTrustStore : IAiRepositoryTrustStore
{
    private readonly AiRepositoryTrustStore _inner;

    public ApplicationAiRepositoryTrustStore(string assetPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(assetPath);
            // Web defaults match property names case-insensitively, so camelCase keys map onto the
            // records; a literal JSON null deserializes to null and is rejected here.
            var document = JsonSerializer.Deserialize<TrustDocument>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("AI repository trust store is invalid.");
            // A missing version reads as 0 and fails; Anchors is null only when the JSON
            // explicitly sets it to null.
            if (document.SchemaVersion != 1 || document.Anchors is null)
            {
                throw new InvalidDataException("AI repository trust store has an unsupported schema.");
            }
            // An empty anchor list produces an empty key array rather than an error.
            var keys = document.Anchors.Select(anchor => new AiRepositoryTrustedKey(
                anchor.KeyId,
                anchor.Algorithm,
                Convert.FromBase64String(anchor.PublicKeyBase64),
                anchor.ValidFromUtc,
                anchor.ValidUntilUtc,
                anchor.Revoked,
                anchor.Status,
                anchor.MinRevision,
                anchor.MaxRevision)).ToArray();
            _inner = new AiRepositoryTrustStore(keys);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException or ArgumentException)
        {
            // File access errors such as FileNotFoundException are IOExceptions outside this
            // filter, so they reach the caller unwrapped.
            throw new InvalidDataException("AI repository trust store is invalid.", exception);
        }
    }

    public bool TryResolve(string keyId, string algorithm, DateTimeOffset now, out AiRepositoryTrustedKey key)
        => _inner.TryResolve(keyId, algorithm, now, out key);

    public bool TryResolve(string keyId, string algorithm, long catalogRevision, DateTimeOffset now, out AiRepositoryTrustedKey key)
        => _inner.TryResolve(keyId, algorithm, catalogRevision, now, out key);

    private sealed record TrustDocument
    {
        public int SchemaVersion { get; init; }
        public List<TrustAnchor> Anchors { get; init; } = [];
    }

    private sealed record TrustAnchor
    {
        public string KeyId { get; init; } = "";
        public string Algorithm { get; init; } = "";
        public string PublicKeyBase64 { get; init; } = "";
        public string Status { get; init; } = "";
        public long? MinRevision { get; init; }
        public long? MaxRevision { get; init; }
        public DateTimeOffset? ValidFromUtc { get; init; }
        public DateTimeOffset? ValidUntilUtc { get; init; }
        public bool Revoked { get; init; }
    }
}
