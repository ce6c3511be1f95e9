namespace LocalInference.RuntimeSelection;

/// <summary>
/// Describes persisted health state for a run-after-install runtime verification pass.
/// </summary>
/// <param name="Verified">A verification pass was executed for the runtime package.</param>
/// <param name="LastSmokeTestSucceeded">When set, indicates result of the latest runtime validation test.</param>
/// <param name="RecentlyFailed">Indicates recent verification failures that should prevent automatic reuse.</param>
/// <param name="ConsecutiveFailures">Count of consecutive verification failures for the runtime package.</param>
/// <param name="ObservedAt">Timestamp of the health snapshot.</param>
/// <param name="FingerprintMatches">Whether the observed fingerprint still matches the cached artifact.</param>
/// <param name="ReasonCode">Optional diagnostic code for latest failure or result.</param>
public sealed record RuntimeHealthState(
    bool Verified,
    bool? LastSmokeTestSucceeded = null,
    bool RecentlyFailed = false,
    int ConsecutiveFailures = 0,
    DateTimeOffset? ObservedAt = null,
    bool FingerprintMatches = true,
    string? ReasonCode = null);
