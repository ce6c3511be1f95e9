/*
 * Holds an activation code's classification: family, prefix, cleaned payload, grouped display form
 * and failure reason, with validity and offline status derived from the family.
 */
namespace NorraVio.Security.Entitlements;

public sealed record ActivationCodeClassification
{
    public ActivationCodeFamily Family { get; init; }
    public string Prefix { get; init; }
    public string NormalizedPayload { get; init; }
    public string CanonicalDisplayCode { get; init; }
    public EntitlementFailureCategory FailureCategory { get; init; }
    public bool IsValid => Family != ActivationCodeFamily.Invalid;
    /// <summary>
    /// True only for the four prefixed families; online and invalid codes are false.
    /// </summary>
    public bool IsOffline => Family is ActivationCodeFamily.OfflineBeta
        or ActivationCodeFamily.OfflineProfessional
        or ActivationCodeFamily.OfflineDeveloper
        or ActivationCodeFamily.OfflineSubjectModule;
}
