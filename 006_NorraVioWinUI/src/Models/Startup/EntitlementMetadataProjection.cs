/*
 * Immutable entitlement metadata record: object initializers must set ProviderKind, while every
 * other property is optional and each timestamp stays null when it is left out.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record EntitlementMetadataProjection
{
    public required string ProviderKind { get; init; }
    public string? EntitlementFamily { get; init; }
    public string? CampaignOrProgramId { get; init; }
    /// <summary>
    /// Edition and Status fall back to each enum's zero value when an initializer leaves them out.
    /// </summary>
    public EntitlementEdition Edition { get; init; }
    public EntitlementStatus Status { get; init; }
    public DateTimeOffset? ValidFromUtc { get; init; }
    public DateTimeOffset? ValidUntilUtc { get; init; }
    public DateTimeOffset? OfflineGraceUntilUtc { get; init; }
    public DateTimeOffset? LastSuccessfulCheckUtc { get; init; }
    public DateTimeOffset? NextCheckAfterUtc { get; init; }
    public DateTimeOffset? HighestObservedUtc { get; init; }
    public DateTimeOffset? TrustedApplicationBuildUtc { get; init; }
    public string? IssuerKeyFingerprint { get; init; }
    public string? SafeFailureCategory { get; init; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int DeviceBindingVersion { get; init; }
}
