using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Describes, for diagnostics, whether anything listens on a loopback port. It reads the
/// machine's listener table and never connects, so it cannot disturb a running server.
/// </summary>
public static class RuntimePortOwnership
{
    public static string Describe(int port)
    {
        if (port <= 0)
        {
            return "port=none";
        }

        try
        {
            return IsListening(port) ? $"port={port}; listening=True" : $"port={port}; listening=False";
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or InvalidOperationException)
        {
            return $"port={port}; listening=unknown({ex.GetType().Name})";
        }
    }

    public static bool IsListening(int port)
        => IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Any(endpoint => endpoint.Port == port &&
                             (IPAddress.IsLoopback(endpoint.Address) ||
                              endpoint.Address.Equals(IPAddress.Any) ||
                              endpoint.Address.Equals(IPAddress.IPv6Any)));
}
