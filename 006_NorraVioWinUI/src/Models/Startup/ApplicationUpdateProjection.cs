/*
 * Immutable snapshot of update status: provider kind, channel, last check time, any available
 * version, download state and error category.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record ApplicationUpdateProjection
{
    public required string ProviderKind { get; init; }
    public required string Channel { get; init; }
    public DateTimeOffset? LastCheckUtc { get; init; }
    public string? AvailableVersion { get; init; }
    public ApplicationUpdateState DownloadState { get; init; }
    public string? SafeErrorCategory { get; init; }
}
