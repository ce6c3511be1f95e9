namespace LocalInference.RuntimeSelection;

/// <summary>
/// Selection primitive for candidate outcomes.
/// </summary>
public sealed record SelectionChoice(
    string CandidateId,
    string BackendFamily,
    string RuntimeFamilyRequirement,
    string DeviceId,
    bool Installed,
    bool Verified,
    string Confidence,
    IReadOnlyList<string> ReasonCodes,
    IReadOnlyList<string>? Explanations = null);

/// <summary>
/// Rejection primitive for candidate outcomes.
/// </summary>
public sealed record RejectedCandidate(
    string CandidateId,
    IReadOnlyList<string> ReasonCodes,
    IReadOnlyList<string>? Details = null);

/// <summary>
/// Policy bundle versions for this resolution.
/// </summary>
public sealed record PolicyVersions(
    string Bundle,
    string HardwareCapabilities,
    string RuntimeResolver,
    string RuntimeOverrides);

/// <summary>
/// Deterministic resolution result record.
/// </summary>
public sealed record SelectionResult(
    int SchemaVersion,
    string RuntimeId,
    string Status,
    SelectionChoice CurrentSelection,
    SelectionChoice OptimalSelection,
    IReadOnlyList<SelectionChoice> Fallbacks,
    IReadOnlyList<RejectedCandidate> RejectedCandidates,
    PolicyVersions PolicyVersions);

/// <summary>
/// Dependency from a model record to a DataSpec component.
/// Kept in core models so resolution consumers can share this metadata shape.
/// </summary>
public sealed record PolicyBundleDependency(
    string ComponentId,
    string? DataVersionRange = null);
