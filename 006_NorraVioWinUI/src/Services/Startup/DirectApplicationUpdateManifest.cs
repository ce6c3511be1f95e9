/*
 * Describes the JSON shape of a direct-installer update manifest: each property is read from a
 * snake_case key, and the property initializers stay in place for any key the payload omits.
 * DirectDownloadUpdateProvider deserializes it, checks its fields against the running client and
 * verifies Signature over all the other properties. DirectUpdateManifestValidation carries the
 * pass or fail outcome together with a short error category.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Signed metadata for a full direct-download installer release. The signed material
/// includes the installer location, hash and length.
/// </summary>
public sealed record DirectApplicationUpdateManifest
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("manifest_id")]
    public string ManifestId { get; init; } = string.Empty;
    [JsonPropertyName("release_id")]
    public string ReleaseId { get; init; } = string.Empty;
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = string.Empty;
    [JsonPropertyName("trust_purpose")]
    public TrustPurpose TrustPurpose { get; init; } = TrustPurpose.ApplicationUpdateManifest;
    [JsonPropertyName("issued_at_utc")]
    public DateTimeOffset IssuedAtUtc { get; init; }
    /// <summary>
    /// Null means the manifest has no expiry; when set, it must fall after IssuedAtUtc and must not
    /// have passed yet.
    /// </summary>
    [JsonPropertyName("expires_at_utc")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "Stable";
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;
    [JsonPropertyName("product_id")]
    public string ProductId { get; init; } = "NorraVio";
    [JsonPropertyName("distribution")]
    public string Distribution { get; init; } = "DirectInstaller";
    [JsonPropertyName("architecture")]
    public string Architecture { get; init; } = "x64";
    [JsonPropertyName("installer_url")]
    public string InstallerUrl { get; init; } = string.Empty;
    [JsonPropertyName("installer_sha256")]
    public string InstallerSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Must be greater than zero for the manifest to pass the contract check.
    /// </summary>
    [JsonPropertyName("installer_length")]
    public long InstallerLength { get; init; }
    [JsonPropertyName("minimum_client_version")]
    public string MinimumClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("maximum_client_version")]
    public string MaximumClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("signature_algorithm")]
    public string SignatureAlgorithm { get; init; } = "ECDSA-P256-SHA256";
    /// <summary>
    /// Base64 DER-encoded ECDSA signature over every other property; it is left out of the bytes
    /// that are signed.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;
}

/// <summary>
/// A passing result carries an empty category, while a failing one carries a code such as
/// "UpdateManifest.TimeInvalid".
/// </summary>
public sealed record DirectUpdateManifestValidation(bool Success, string SafeErrorCategory);
