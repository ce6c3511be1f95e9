/*
 * Update provider for Microsoft Store installations. It checks nothing remotely and returns at
 * once an idle projection stamped with the current time, a link that opens the Store's downloads
 * and updates page, and a message that the Store owns updates.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class MicrosoftStoreUpdateProvider : IApplicationUpdateProvider
{
    public string ProviderKind => "MicrosoftStore";

    /// <summary>
    /// Accepts only the MicrosoftStore distribution, so the update service picks it only for Store
    /// installs.
    /// </summary>
    public bool CanHandle(DistributionState distribution)
    {
        return distribution == DistributionState.MicrosoftStore;
    }

    public Task<ApplicationUpdateCheckResult> CheckAsync(ApplicationUpdateCheckContext context, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new ApplicationUpdateCheckResult(
            new ApplicationUpdateProjection
            {
                ProviderKind = ProviderKind,
                Channel = context.Channel,
                LastCheckUtc = DateTimeOffset.UtcNow,
                DownloadState = ApplicationUpdateState.Idle,
            },
            new Uri("ms-windows-store://downloadsandupdates"),
            "Microsoft Store owns application updates for this installation."));
    }
}
