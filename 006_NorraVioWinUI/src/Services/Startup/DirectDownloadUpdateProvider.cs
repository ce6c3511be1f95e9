/*
 * Checks for a newer direct-installer release by downloading a signed manifest, validating its
 * fields, verifying its ECDSA P-256 signature and turning the outcome into an update projection.
 * CheckAsync drives the flow: it fetches the manifest and hands it to ValidateAndVerify.
 * ValidateAndVerify runs ValidateContract first, then checks the signature either against a single
 * PEM key through Verify or against a key resolved from the trust registry. Both signature paths
 * work on bytes made by serializing the same ordered field list without Signature. Configuration,
 * validation, network and JSON failures come back through Result as Idle or Failed states rather
 * than as exceptions.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Direct-download update provider. Checks a signed update manifest and reports the result
/// as an update projection.
/// </summary>
public sealed class DirectDownloadUpdateProvider : IApplicationUpdateProvider
{
    private readonly HttpClient _http;
    private readonly Uri? _manifestUri;
    private readonly string _publicKeyPem;
    /// <summary>
    /// When present, this registry is used in place of _publicKeyPem for signature checks.
    /// </summary>
    private readonly ReleaseTrustAnchorRegistry? _trustRegistry;
    /// <summary>
    /// Highest trust environment the registry may resolve a signing key from; the default is
    /// Release.
    /// </summary>
    private readonly TrustEnvironment _maximumTrustEnvironment;

    public DirectDownloadUpdateProvider(
        HttpClient? http = null,
        Uri? manifestUri = null,
        string? publicKeyPem = null,
        ReleaseTrustAnchorRegistry? trustRegistry = null,
        TrustEnvironment maximumTrustEnvironment = TrustEnvironment.Release)
    {
        // A timeout of this client surfaces as TaskCanceledException, which CheckAsync reports as
        // UpdateProvider.Unavailable.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _manifestUri = manifestUri;
        // Trimmed so that a whitespace-only key counts as missing; null becomes empty, so the
        // provider stays unconfigured unless a registry is supplied.
        _publicKeyPem = publicKeyPem?.Trim() ?? string.Empty;
        _trustRegistry = trustRegistry;
        _maximumTrustEnvironment = maximumTrustEnvironment;
    }

    public string ProviderKind => "DirectDownload";

    /// <summary>
    /// Unknown distributions are also accepted, so this provider can serve installs whose packaging
    /// could not be determined.
    /// </summary>
    public bool CanHandle(DistributionState distribution) =>
        distribution is DistributionState.DirectInstaller or DistributionState.Unknown;

    public async Task<ApplicationUpdateCheckResult> CheckAsync(
        ApplicationUpdateCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // && binds tighter than ||, so the key test only applies when there is no registry. The
        // address must also pass the release endpoint policy before any request is made.
        if (_manifestUri is null || !ReleaseEndpointPolicy.ParseSingle(_manifestUri.AbsoluteUri).Success
            || _trustRegistry is null && string.IsNullOrWhiteSpace(_publicKeyPem))
        {
            return Result(context, ApplicationUpdateState.Idle, null, null, "UpdateProvider.NotConfigured",
                "The signed direct-download update channel is not configured.");
        }

        try
        {
            // A JSON literal null deserializes to a null manifest, which is reported as
            // UpdateManifest.Empty.
            var manifest = await _http.GetFromJsonAsync<DirectApplicationUpdateManifest>(_manifestUri, cancellationToken);
            var verification = manifest is null
                ? new DirectUpdateManifestValidation(false, "UpdateManifest.Empty")
                : ValidateAndVerify(manifest, context, DateTimeOffset.UtcNow);
            if (!verification.Success)
            {
                return Result(context, ApplicationUpdateState.Failed, null, null, verification.SafeErrorCategory,
                    "The application update manifest could not be verified.");
            }

            // The manifest is non-null here, because a null manifest always produces a failed
            // verification above.
            var available = manifest!;
            // ValidateContract has already run the endpoint policy on InstallerUrl, but an
            // absolute Uri is still needed for the download action.
            if (!Uri.TryCreate(available.InstallerUrl, UriKind.Absolute, out var packageUri)
                || !ReleaseEndpointPolicy.ParseSingle(available.InstallerUrl).Success)
            {
                return Result(context, ApplicationUpdateState.Failed, null, null,
                    "UpdateManifest.InvalidInstallerUri", "The application update manifest contains an invalid installer address.");
            }

            // For example, manifest version 2.1.0 against current 2.0.5 gives UpdateAvailable,
            // while an equal version gives Idle. Note that Version treats 1.2 as lower than 1.2.0.
            var newer = Version.TryParse(available.Version, out var candidate)
                && Version.TryParse(context.CurrentVersion, out var current) && candidate > current;
            return Result(context, newer ? ApplicationUpdateState.UpdateAvailable : ApplicationUpdateState.Idle,
                newer ? available.Version : null, newer ? packageUri : null, null,
                newer ? "A signed application update is available." : "NorraVio is up to date.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Only HTTP, cancellation or timeout, JSON and unsupported content-type failures land
            // here; any other exception reaches the caller.
            return Result(context, ApplicationUpdateState.Failed, null, null, "UpdateProvider.Unavailable",
                "The application update service is unavailable.");
        }
    }

    /// <summary>
    /// Single-key check: cheap structural tests run first, then the canonical bytes are verified
    /// with SHA-256 and a DER sequence signature. Malformed hex, base64 or PEM inputs return false
    /// instead of throwing.
    /// </summary>
    public static bool Verify(DirectApplicationUpdateManifest manifest, string publicKeyPem)
    {
        try
        {
            if (manifest.SchemaVersion != 1
                || !string.Equals(manifest.SignatureAlgorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(manifest.Channel) || !Version.TryParse(manifest.Version, out _)
                || Convert.FromHexString(manifest.InstallerSha256).Length != 32)
            {
                return false;
            }

            // Same field list and order as CanonicalizeUnsigned, with members serialized under
            // their C# names. Changing the order or the set of fields changes the signed bytes, so
            // existing signatures would stop verifying.
            var unsigned = JsonSerializer.SerializeToUtf8Bytes(new
            {
                manifest.SchemaVersion, manifest.ManifestId, manifest.ReleaseId, manifest.KeyId, manifest.TrustPurpose,
                manifest.IssuedAtUtc, manifest.ExpiresAtUtc, manifest.Channel, manifest.Version, manifest.ProductId,
                manifest.Distribution, manifest.Architecture, manifest.InstallerUrl, manifest.InstallerSha256,
                manifest.InstallerLength, manifest.MinimumClientVersion, manifest.MaximumClientVersion, manifest.SignatureAlgorithm
            });
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(unsigned, Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The contract is checked before any cryptography. The registry path takes precedence whenever
    /// a registry exists, even if a PEM key was also supplied.
    /// </summary>
    public DirectUpdateManifestValidation ValidateAndVerify(
        DirectApplicationUpdateManifest manifest, ApplicationUpdateCheckContext context, DateTimeOffset nowUtc, Version? lastAcceptedVersion = null)
    {
        var contract = ValidateContract(manifest, context, nowUtc, lastAcceptedVersion);
        if (!contract.Success) return contract;
        if (_trustRegistry is null)
        {
            return Verify(manifest, _publicKeyPem)
                ? new DirectUpdateManifestValidation(true, string.Empty)
                : new DirectUpdateManifestValidation(false, "UpdateManifest.InvalidSignature");
        }

        // The key is looked up by KeyId and must be valid for update manifests at the manifest's
        // own IssuedAtUtc, within _maximumTrustEnvironment. On failure, the registry's error
        // category is passed straight back.
        var resolution = _trustRegistry.Resolve(manifest.KeyId, TrustPurpose.ApplicationUpdateManifest, manifest.IssuedAtUtc, _maximumTrustEnvironment);
        if (!resolution.Success || resolution.Anchor is null)
        {
            return new DirectUpdateManifestValidation(false, resolution.SafeErrorCategory);
        }

        return PurposeBoundSignatureVerifier.VerifyEcdsaP256(CanonicalizeUnsigned(manifest), manifest.Signature, resolution.Anchor)
            ? new DirectUpdateManifestValidation(true, string.Empty)
            : new DirectUpdateManifestValidation(false, "UpdateManifest.InvalidSignature");
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the category, so a manifest with
    /// both a bad schema and a bad time reports UpdateManifest.UnsupportedSchema.
    /// </summary>
    public static DirectUpdateManifestValidation ValidateContract(
        DirectApplicationUpdateManifest manifest, ApplicationUpdateCheckContext context, DateTimeOffset nowUtc,
        Version? lastAcceptedVersion = null)
    {
        if (manifest.SchemaVersion != 1) return new DirectUpdateManifestValidation(false, "UpdateManifest.UnsupportedSchema");
        if (string.IsNullOrWhiteSpace(manifest.ManifestId) || manifest.ManifestId.Length > 128
            || string.IsNullOrWhiteSpace(manifest.ReleaseId) || manifest.ReleaseId.Length > 128)
        {
            return new DirectUpdateManifestValidation(false, "UpdateManifest.IdentityInvalid");
        }
        if (manifest.TrustPurpose != TrustPurpose.ApplicationUpdateManifest)
        {
            return new DirectUpdateManifestValidation(false, "UpdateManifest.WrongTrustPurpose");
        }
        // Allows up to five minutes of clock skew. For example, with nowUtc at 12:00, an issue
        // time of 12:04 passes and 12:06 fails.
        var maximumClockSkewViolation = manifest.IssuedAtUtc > nowUtc.AddMinutes(5);
        // An unset issue time fails. An expiry exactly equal to nowUtc still passes, because only
        // nowUtc > expiresAt is rejected.
        if (manifest.IssuedAtUtc == default || maximumClockSkewViolation
            || manifest.ExpiresAtUtc is { } expiresAt && (expiresAt <= manifest.IssuedAtUtc || nowUtc > expiresAt))
            return new DirectUpdateManifestValidation(false, "UpdateManifest.TimeInvalid");
        // Channel and architecture are compared ignoring case, while product and distribution must
        // match exactly.
        if (!string.Equals(manifest.Channel, context.Channel, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.ProductId, "NorraVio", StringComparison.Ordinal)
            || !string.Equals(manifest.Distribution, "DirectInstaller", StringComparison.Ordinal)
            || !string.Equals(manifest.Architecture, "x64", StringComparison.OrdinalIgnoreCase))
        {
            return new DirectUpdateManifestValidation(false, "UpdateManifest.TargetMismatch");
        }
        if (!Version.TryParse(manifest.Version, out var candidate) || !Version.TryParse(context.CurrentVersion, out var current))
            return new DirectUpdateManifestValidation(false, "UpdateManifest.VersionInvalid");
        // CheckAsync passes no lastAcceptedVersion, so this replay check only applies when a
        // caller supplies one directly.
        if (lastAcceptedVersion is not null && candidate < lastAcceptedVersion)
            return new DirectUpdateManifestValidation(false, "UpdateManifest.ReplayOrDowngrade");
        // An equal version passes here, and CheckAsync later reports it as up to date.
        if (candidate < current)
            return new DirectUpdateManifestValidation(false, "UpdateManifest.DowngradeRejected");
        // An empty bound is skipped, but a bound that does not parse rejects the manifest. For
        // example, a minimum of 2.0 with current 1.9 is rejected.
        if (!string.IsNullOrEmpty(manifest.MinimumClientVersion)
            && (!Version.TryParse(manifest.MinimumClientVersion, out var minimum) || current < minimum))
            return new DirectUpdateManifestValidation(false, "UpdateManifest.ClientVersionRejected");
        if (!string.IsNullOrEmpty(manifest.MaximumClientVersion)
            && (!Version.TryParse(manifest.MaximumClientVersion, out var maximum) || current > maximum))
            return new DirectUpdateManifestValidation(false, "UpdateManifest.ClientVersionRejected");
        if (manifest.InstallerLength <= 0 || !ReleaseEndpointPolicy.ParseSingle(manifest.InstallerUrl).Success
            || !TryValidateSha256(manifest.InstallerSha256))
        {
            return new DirectUpdateManifestValidation(false, "UpdateManifest.InstallerInvalid");
        }
        return new DirectUpdateManifestValidation(true, string.Empty);
    }

    public static byte[] CanonicalizeUnsigned(DirectApplicationUpdateManifest manifest) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest.SchemaVersion, manifest.ManifestId, manifest.ReleaseId, manifest.KeyId, manifest.TrustPurpose,
            manifest.IssuedAtUtc, manifest.ExpiresAtUtc, manifest.Channel, manifest.Version, manifest.ProductId,
            manifest.Distribution, manifest.Architecture, manifest.InstallerUrl, manifest.InstallerSha256,
            manifest.InstallerLength, manifest.MinimumClientVersion, manifest.MaximumClientVersion, manifest.SignatureAlgorithm
        });

    /// <summary>
    /// The length is checked first, so 66 hex characters fail without decoding; any non-hex
    /// character throws FormatException, which maps to false.
    /// </summary>
    private static bool TryValidateSha256(string value)
    {
        try { return value.Length == 64 && Convert.FromHexString(value).Length == 32; }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// Stamps the check time as now and tags the projection with this provider's kind and the
    /// context channel. The action Uri is only non-null when CheckAsync finds a newer version.
    /// </summary>
    private ApplicationUpdateCheckResult Result(
        ApplicationUpdateCheckContext context, ApplicationUpdateState state, string? version, Uri? action,
        string? error, string message)
    {
        var projection = new ApplicationUpdateProjection
        {
            ProviderKind = ProviderKind,
            Channel = context.Channel,
            LastCheckUtc = DateTimeOffset.UtcNow,
            AvailableVersion = version,
            DownloadState = state,
            SafeErrorCategory = error
        };
        return new ApplicationUpdateCheckResult(projection, action, message);
    }
}
