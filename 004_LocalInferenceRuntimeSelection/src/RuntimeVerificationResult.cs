namespace LocalInference.RuntimeSelection;

/// <summary>
/// Captures one verification pass result for a runtime package.
/// </summary>
/// <param name="RuntimeFamilyId">Canonical runtime family identifier under verification.</param>
/// <param name="DeviceId">Opaque device ID associated with verification.</param>
/// <param name="Status">Result status for this verification pass.</param>
/// <param name="RuntimeVersion">Runtime version under verification.</param>
/// <param name="RuntimeBuild">Runtime build identifier under verification.</param>
/// <param name="Timestamp">When the verification occurred.</param>
/// <param name="ReasonCode">Stable diagnostic code for verification outcome.</param>
/// <param name="Details">Optional human-readable detail string.</param>
/// <param name="Fingerprint">Optional fingerprint of the verified runtime artifact.</param>
public sealed record RuntimeVerificationResult(
    string RuntimeFamilyId,
    string DeviceId,
    RuntimeVerificationStatus Status,
    string RuntimeVersion,
    string RuntimeBuild,
    DateTimeOffset Timestamp,
    string ReasonCode,
    string? Details = null,
    string? Fingerprint = null);
