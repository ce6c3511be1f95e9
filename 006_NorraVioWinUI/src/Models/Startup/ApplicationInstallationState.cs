/*
 * Immutable record of one installation: required identifier, schema version, first and last start
 * times, distribution and release channels, install mode and last successful version.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record ApplicationInstallationState
{
    public required string InstallationId { get; init; }
    public int SchemaVersion { get; init; }
    public DateTimeOffset FirstStartedUtc { get; init; }
    public DateTimeOffset LastStartedUtc { get; init; }
    public DistributionState DistributionChannel { get; init; }
    /// <summary>
    /// Defaults apply only when an initializer leaves it unset.
    /// </summary>
    public string ApplicationChannel { get; init; } = "Stable";
    public string InstallMode { get; init; } = "PerUser";
    public string? LastSuccessfulVersion { get; init; }
}
