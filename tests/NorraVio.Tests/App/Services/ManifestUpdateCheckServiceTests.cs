using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Services;

public sealed class ManifestUpdateCheckServiceTests
{
    [Fact]
    public async Task SignedManifest_WithNewerVersion_OffersTheUpdate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = Sign(Manifest("2.1.0"), key);

        var result = await Check(manifest, key.ExportSubjectPublicKeyInfoPem());

        Assert.NotNull(result);
        Assert.True(result.Value.IsUpdateAvailable);
        Assert.Equal("2.1.0", result.Value.ManifestEntry.Version);
        Assert.Equal("Stable", result.Value.ManifestEntry.Channel);
    }

    [Fact]
    public async Task SignedManifest_WithSameVersion_IsNoUpdate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var result = await Check(Sign(Manifest("2.0.0"), key), key.ExportSubjectPublicKeyInfoPem());

        Assert.False(result!.Value.IsUpdateAvailable);
    }

    [Fact]
    public async Task TamperedOrForeignSignature_IsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The with-copy keeps the signature made over the original URL, so the signed content no
        // longer matches and verification must fail.
        var tampered = Sign(Manifest("2.1.0"), key) with { InstallerUrl = "https://downloads.example/evil.msix" };

        Assert.Null(await Check(tampered, key.ExportSubjectPublicKeyInfoPem()));
        // A manifest that is fully valid but signed by a different key must also be refused.
        Assert.Null(await Check(Sign(Manifest("2.1.0"), otherKey), key.ExportSubjectPublicKeyInfoPem()));
    }

    private static async Task<ManifestUpdateCheckResult?> Check(DirectApplicationUpdateManifest manifest, string publicKeyPem)
    {
        using var http = new HttpClient(new ManifestHandler(JsonSerializer.Serialize(manifest)));
        // The installed version is 2.0.0, so "2.1.0" counts as newer and "2.0.0" as equal.
        var service = new ManifestUpdateCheckService("https://updates.example/manifest.json", publicKeyPem, http, new Version(2, 0, 0));
        return await service.CheckAsync();
    }

    /// <summary>
    /// Issued an hour ago and expiring in a week, so the manifest is already issued and not yet
    /// expired when checked.
    /// </summary>
    private static DirectApplicationUpdateManifest Manifest(string version) => new()
    {
        SchemaVersion = 1,
        ManifestId = Guid.NewGuid().ToString("N"),
        ReleaseId = "release-" + version,
        KeyId = "test-key",
        IssuedAtUtc = DateTimeOffset.UtcNow.AddHours(-1),
        ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7),
        Channel = "Stable",
        Version = version,
        ProductId = "NorraVio",
        Distribution = "DirectInstaller",
        Architecture = "x64",
        InstallerUrl = "https://downloads.example/NorraVio-" + version + ".msix",
        InstallerSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(version))),
        InstallerLength = 1024,
        SignatureAlgorithm = "ECDSA-P256-SHA256"
    };

    /// <summary>
    /// The signature covers the canonical form of the manifest before Signature is set. It is
    /// DER-encoded ECDSA over SHA-256, matching SignatureAlgorithm.
    /// </summary>
    private static DirectApplicationUpdateManifest Sign(DirectApplicationUpdateManifest manifest, ECDsa key) => manifest with
    {
        Signature = Convert.ToBase64String(key.SignData(DirectDownloadUpdateProvider.CanonicalizeUnsigned(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
    };

    /// <summary>
    /// Answers every request with the same JSON, so the check never reaches a network.
    /// </summary>
    private sealed class ManifestHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
