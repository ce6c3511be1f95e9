/*
 * Loads signing-key trust anchors from a JSON file once, at construction, and then answers whether
 * a key may verify a given catalog revision at a given time. The constructor reads the file with
 * web defaults, so property names are camelCase. It validates each entry through ParseAnchor,
 * rejects duplicate key IDs and indexes the anchors by ordinal key ID. TryResolve checks each
 * lookup against that dictionary. Parse and validation errors are reported as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class ContractsRepositoryTrustStore : IContractsRepositoryTrustStore
{
    private readonly Dictionary<string, Anchor> _anchors;
    public ContractsRepositoryTrustStore(string path)
    {
        try
        {
            var document = JsonSerializer.Deserialize<TrustDocument>(System.IO.File.ReadAllBytes(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new System.IO.InvalidDataException("Repository trust anchors are invalid.");
            // SchemaVersion defaults to 0, so a file that omits it is rejected.
            if (document.SchemaVersion != 1 || document.Anchors is null)
                throw new System.IO.InvalidDataException("Repository trust anchors are invalid.");
            var anchors = document.Anchors.Select(ParseAnchor).ToArray();
            // Duplicates are checked before ToDictionary, so they produce a specific message
            // rather than the generic one.
            if (anchors.Select(x => x.KeyId).Distinct(StringComparer.Ordinal).Count() != anchors.Length)
                throw new System.IO.InvalidDataException("Repository trust anchors contain duplicate key IDs.");
            _anchors = anchors.ToDictionary(x => x.KeyId, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException)
        {
            // Errors from JSON, base64 and number parsing, and argument errors, are rethrown with
            // the original exception kept as the inner exception.
            throw new System.IO.InvalidDataException("Repository trust anchors are invalid.", ex);
        }
    }
    public bool TryResolve(string keyId, string algorithm, long catalogRevision, DateTimeOffset now, out byte[] publicKey)
    {
        // Revision and time bounds are inclusive and apply only when set. For example, with
        // MinRevision 5 and MaxRevision 10, revision 10 passes and revision 11 fails.
        var valid = _anchors.TryGetValue(keyId, out var a) && !a.Revoked && a.Algorithm == algorithm && a.Status is "current" or "retired" && catalogRevision >= 0 && (!a.MinRevision.HasValue || catalogRevision >= a.MinRevision) && (!a.MaxRevision.HasValue || catalogRevision <= a.MaxRevision) && (!a.ValidFromUtc.HasValue || a.ValidFromUtc <= now) && (!a.ValidUntilUtc.HasValue || now <= a.ValidUntilUtc);
        // ToArray returns a copy, so callers cannot change the stored key. A failed lookup yields
        // an empty array.
        publicKey = valid ? a!.PublicKey.ToArray() : [];
        return valid;
    }
    private static Anchor ParseAnchor(AnchorDocument x)
    {
        // A retired anchor must have a MaxRevision. A comparison in which either bound is null
        // evaluates to false.
        if (string.IsNullOrWhiteSpace(x.KeyId) || x.Algorithm != "ed25519" || x.Status is not ("current" or "retired") || x.MinRevision is < 0 || x.MaxRevision is < 0 || x.MinRevision > x.MaxRevision || (x.Status == "retired" && !x.MaxRevision.HasValue))
            throw new System.IO.InvalidDataException("Repository trust anchors are invalid.");
        var key = Convert.FromBase64String(x.PublicKeyBase64);
        // 32 bytes is the size of an Ed25519 public key.
        if (key.Length != 32 || x.ValidFromUtc > x.ValidUntilUtc)
            throw new System.IO.InvalidDataException("Repository trust anchors are invalid.");
        return new Anchor(x.KeyId, x.Algorithm, x.Status, key, x.MinRevision, x.MaxRevision, x.ValidFromUtc, x.ValidUntilUtc, x.Revoked);
    }
    private sealed record TrustDocument
    {
        public int SchemaVersion { get; init; } = 0;
        public List<AnchorDocument> Anchors { get; init; } = [];
    }
    private sealed record AnchorDocument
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
    private sealed record Anchor(string KeyId, string Algorithm, string Status, byte[] PublicKey, long? MinRevision, long? MaxRevision, DateTimeOffset? ValidFromUtc, DateTimeOffset? ValidUntilUtc, bool Revoked);
}
