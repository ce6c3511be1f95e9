using System.Net.Http.Json;
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services;

public sealed record ManifestUpdateEntry(string Version, string Channel, Uri InstallerUri);

public readonly record struct ManifestUpdateCheckResult(bool IsUpdateAvailable, ManifestUpdateEntry ManifestEntry)
{
    /// <summary>Opens the installer address in the browser; nothing is installed automatically.</summary>
    public void OpenInstaller() => _ = Windows.System.Launcher.LaunchUriAsync(ManifestEntry.InstallerUri);
}

/// <summary>
/// Manual update check against a signed direct-download manifest (the shell's "Check for
/// updates"). A manifest counts only when its ECDSA signature verifies with the application's
/// update key; an unsigned, tampered or unreadable manifest gives null, as does a missing address.
/// </summary>
public sealed class ManifestUpdateCheckService
{
    private readonly string? _manifestUrl;
    private readonly string _publicKeyPem;
    private readonly HttpClient _http;
    private readonly Version _currentVersion;

    public ManifestUpdateCheckService(string? manifestUrl, string? publicKeyPem = null, HttpClient? http = null, Version? currentVersion = null)
    {
        _manifestUrl = manifestUrl;
        _publicKeyPem = publicKeyPem ?? LoadPublicKey();
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _currentVersion = currentVersion ?? typeof(ManifestUpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0);
    }

    public async Task<ManifestUpdateCheckResult?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_manifestUrl) || !Uri.TryCreate(_manifestUrl, UriKind.Absolute, out var manifestUri) ||
            string.IsNullOrWhiteSpace(_publicKeyPem))
        {
            return null;
        }

        DirectApplicationUpdateManifest? manifest;
        try
        {
            manifest = await _http.GetFromJsonAsync<DirectApplicationUpdateManifest>(manifestUri, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }

        if (manifest is null || !DirectDownloadUpdateProvider.Verify(manifest, _publicKeyPem) ||
            !Version.TryParse(manifest.Version, out var version) ||
            !Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri))
        {
            return null;
        }

        return new ManifestUpdateCheckResult(version > _currentVersion, new ManifestUpdateEntry(manifest.Version, manifest.Channel, installerUri));
    }

    private static string LoadPublicKey()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "application-update-public-key.pem");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
