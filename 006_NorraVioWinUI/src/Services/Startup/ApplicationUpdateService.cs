/*
 * Finds the first registered update provider that accepts the detected distribution and runs its
 * check with the running assembly's version and the requested channel. The returned projection is
 * saved in the bootstrap store before the result is handed back.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record ApplicationUpdateCheckContext(
    DistributionState Distribution,
    string CurrentVersion,
    string Channel);

public sealed record ApplicationUpdateCheckResult(
    ApplicationUpdateProjection Projection,
    Uri? UserActionUri = null,
    string? SafeMessage = null);

public sealed class ApplicationUpdateService(
    IDistributionContextService distribution,
    IEnumerable<IApplicationUpdateProvider> providers,
    IApplicationBootstrapStore store) : IApplicationUpdateService
{
    private readonly IDistributionContextService _distribution = distribution;
    /// <summary>
    /// Copied once into a list. Registration order decides which provider wins when several accept
    /// the same distribution.
    /// </summary>
    private readonly IReadOnlyList<IApplicationUpdateProvider> _providers = [.. providers];
    private readonly IApplicationBootstrapStore _store = store;

    public async Task<ApplicationUpdateCheckResult> CheckAsync(string channel = "Stable", CancellationToken cancellationToken = default)
    {
        var state = _distribution.Detect();
        // Having no matching provider is an error, not an empty result.
        var provider = _providers.FirstOrDefault(item => item.CanHandle(state))
                       ?? throw new InvalidOperationException("No application-update provider handles this distribution.");
        // An assembly without a version reports "0.0.0".
        var version = typeof(ApplicationUpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var result = await provider.CheckAsync(new ApplicationUpdateCheckContext(state, version, channel), cancellationToken).ConfigureAwait(true);
        _store.SaveApplicationUpdateState(result.Projection);
        return result;
    }
}
