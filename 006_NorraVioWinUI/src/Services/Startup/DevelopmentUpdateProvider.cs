/*
 * Simulates update checks for development builds. CheckAsync reads a version from an environment
 * variable and reports it as available only when it parses and is strictly greater than the
 * running version.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class DevelopmentUpdateProvider : IApplicationUpdateProvider
{
    public string ProviderKind => "Development";

    public bool CanHandle(DistributionState distribution) =>
        distribution == DistributionState.Development;

    public Task<ApplicationUpdateCheckResult> CheckAsync(
        ApplicationUpdateCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var simulatedVersion = Environment.GetEnvironmentVariable("SOLDEREN_DEVELOPMENT_UPDATE_VERSION");
        // If either version is unset or unparsable, no update is reported. For example, 1.2.0
        // against 1.1.9 reports 1.2.0, but 1.2 against 1.2.0 does not, because Version ranks 1.2
        // below 1.2.0.
        var available = Version.TryParse(simulatedVersion, out var candidate) &&
                        Version.TryParse(context.CurrentVersion, out var current) &&
                        candidate > current;
        var projection = new ApplicationUpdateProjection
        {
            ProviderKind = ProviderKind,
            Channel = "Development",
            LastCheckUtc = DateTimeOffset.UtcNow,
            AvailableVersion = available ? simulatedVersion : null,
            DownloadState = available ? ApplicationUpdateState.UpdateAvailable : ApplicationUpdateState.Idle,
        };
        // Completes synchronously, and the cancellation token is never consulted.
        return Task.FromResult(new ApplicationUpdateCheckResult(
            projection,
            null,
            available ? "A newer internal build is available through the development channel." : "No newer internal build is advertised."));
    }
}
