using System.Net;
using System.Net.Sockets;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Allows only public http and https addresses. Loopback, private, link-local, unique-local,
/// carrier-grade NAT, multicast and unspecified addresses are blocked, so a website import can
/// never reach this machine or the local network.
/// </summary>
public sealed class WebFetchSecurityPolicy : IWebFetchSecurityPolicy
{
    public WebImportResult Validate(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return WebImportResult.Failure(WebImportErrorCategory.UnsupportedScheme, "Only http and https website addresses can be imported.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return WebImportResult.Failure(WebImportErrorCategory.InvalidUrl, "Website addresses with user names or passwords cannot be imported.");
        }

        var host = uri.IdnHost.TrimEnd('.');
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(host.Trim('[', ']'), out var address) && IsBlocked(address)))
        {
            return WebImportResult.Failure(WebImportErrorCategory.BlockedAddress, "This website address points to a local or private network and cannot be imported.");
        }

        return new WebImportResult();
    }

    public static bool IsBlocked(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) ||
            address.Equals(IPAddress.Broadcast) || address.Equals(IPAddress.IPv6None))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            return bytes[0] switch
            {
                0 or 10 or 127 => true,
                100 => bytes[1] is >= 64 and <= 127,
                169 => bytes[1] == 254,
                172 => bytes[1] is >= 16 and <= 31,
                192 => bytes[1] == 168 || (bytes[1] == 0 && bytes[2] is 0 or 2),
                198 => bytes[1] is 18 or 19 || (bytes[1] == 51 && bytes[2] == 100),
                203 => bytes[1] == 0 && bytes[2] == 113,
                >= 224 => true,
                _ => false
            };
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bytes = address.GetAddressBytes();
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast ||
                (bytes[0] & 0xFE) == 0xFC;
        }

        return true;
    }
}
