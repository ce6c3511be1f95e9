using System.Net;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Release endpoints (update manifest, installers, catalogs) are single https addresses on a public
/// host name, with no credentials, query or fragment. A development override replaces the file's
/// value only where the caller allows overrides.
/// </summary>
public static class ReleaseEndpointPolicy
{
    public const int MaximumLength = 2048;

    public static ReleaseEndpointResolution ParseSingle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Fail(ReleaseEndpointFailureCategory.Missing);
        var trimmed = value.Trim();
        if (trimmed.Length > MaximumLength) return Fail(ReleaseEndpointFailureCategory.TooLong);
        if (trimmed.IndexOfAny([' ', '\t', '\r', '\n', ',', ';']) >= 0) return Fail(ReleaseEndpointFailureCategory.MultipleValues);
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return Fail(ReleaseEndpointFailureCategory.InvalidUri);
        if (uri.Scheme != Uri.UriSchemeHttps) return Fail(ReleaseEndpointFailureCategory.HttpsRequired);
        if (!string.IsNullOrEmpty(uri.UserInfo)) return Fail(ReleaseEndpointFailureCategory.CredentialsRejected);
        if (!string.IsNullOrEmpty(uri.Query)) return Fail(ReleaseEndpointFailureCategory.QueryRejected);
        if (!string.IsNullOrEmpty(uri.Fragment)) return Fail(ReleaseEndpointFailureCategory.FragmentRejected);
        if (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return Fail(ReleaseEndpointFailureCategory.LocalAddressRejected);
        }

        // Addresses are accepted only by host name; a literal IP address has no certificate
        // identity worth pinning a release channel to.
        if (uri.HostNameType != UriHostNameType.Dns || IPAddress.TryParse(uri.Host, out _) || !uri.Host.Contains('.'))
        {
            return Fail(ReleaseEndpointFailureCategory.HostRejected);
        }

        return new ReleaseEndpointResolution(true, uri, ReleaseEndpointFailureCategory.None);
    }

    public static ReleaseEndpointResolution LoadFile(
        string path,
        string? developmentOverride = null,
        bool allowDevelopmentOverride = false)
    {
        if (!string.IsNullOrWhiteSpace(developmentOverride))
        {
            return allowDevelopmentOverride
                ? ParseSingle(developmentOverride)
                : Fail(ReleaseEndpointFailureCategory.DevelopmentOverrideRejected);
        }

        try
        {
            return File.Exists(path) ? ParseSingle(File.ReadAllText(path)) : Fail(ReleaseEndpointFailureCategory.Missing);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Fail(ReleaseEndpointFailureCategory.Missing);
        }
    }

    private static ReleaseEndpointResolution Fail(ReleaseEndpointFailureCategory category) => new(false, null, category);
}
