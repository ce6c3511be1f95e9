/*
 * Models a developer entitlement document and its optional machine binding as JSON records, and
 * turns a document into a fixed byte form that leaves out the Signature value.
 * CanonicalizeUnsigned rebuilds the fields as an anonymous object in a set order and normalizes
 * the parts that could differ between documents with equal content, so that content always yields
 * the same UTF-8 bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record DeveloperMachineBinding
{
    [JsonPropertyName("algorithm")] public string Algorithm { get; init; } = "taa-device-v1";
    [JsonPropertyName("value")] public string Value { get; init; } = string.Empty;
}

public sealed record DeveloperEntitlementDocument
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("entitlementId")] public string EntitlementId { get; init; } = string.Empty;
    [JsonPropertyName("edition")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EntitlementEdition Edition { get; init; } = EntitlementEdition.Developer;
    [JsonPropertyName("featureSet")] public IReadOnlyList<string> FeatureSet { get; init; } = Array.Empty<string>();
    [JsonPropertyName("issuedTo")] public string IssuedTo { get; init; } = string.Empty;
    [JsonPropertyName("machineBinding")] public DeveloperMachineBinding? MachineBinding { get; init; }
    [JsonPropertyName("issuedAt")] public DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("validUntil")] public DateTimeOffset? ValidUntil { get; init; }
    [JsonPropertyName("offlineGraceUntil")] public DateTimeOffset? OfflineGraceUntil { get; init; }
    [JsonPropertyName("channel")] public string Channel { get; init; } = "Development";
    [JsonPropertyName("signatureAlgorithm")] public string SignatureAlgorithm { get; init; } = "ECDSA-P256-SHA256";
    [JsonPropertyName("signature")] public string Signature { get; init; } = string.Empty;
}

public static class DeveloperEntitlementJson
{
    /// <summary>
    /// Property names come from the JsonPropertyName attributes, so the camel-case policy only
    /// matters for members without one. CanonicalizeUnsigned does not use these options, so
    /// indentation never reaches the canonical bytes.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Feature names are sorted ordinally, so ["b","a","B"] becomes ["B","a","b"] whatever order
    /// the document held. The edition is written as its enum name, and a null binding or date is
    /// written as JSON null by the default options.
    /// </summary>
    public static byte[] CanonicalizeUnsigned(DeveloperEntitlementDocument document)
    {
        var canonical = new
        {
            schemaVersion = document.SchemaVersion,
            entitlementId = document.EntitlementId,
            edition = document.Edition.ToString(),
            featureSet = document.FeatureSet.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            issuedTo = document.IssuedTo,
            machineBinding = document.MachineBinding is null
                ? null
                : new { algorithm = document.MachineBinding.Algorithm, value = document.MachineBinding.Value },
            issuedAt = document.IssuedAt.UtcDateTime.ToString("O"),
            validUntil = document.ValidUntil?.UtcDateTime.ToString("O"),
            offlineGraceUntil = document.OfflineGraceUntil?.UtcDateTime.ToString("O"),
            channel = document.Channel,
            signatureAlgorithm = document.SignatureAlgorithm
        };
        return JsonSerializer.SerializeToUtf8Bytes(canonical);
    }
}
