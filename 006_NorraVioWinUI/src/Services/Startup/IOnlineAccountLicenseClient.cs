/*
 * Declares a client that reports whether it is configured and fetches the current account license.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IOnlineAccountLicenseClient
{
    bool IsConfigured { get; }

    Task<OnlineAccountLicenseResponse> GetCurrentLicenseAsync(
        CancellationToken cancellationToken = default);
}
