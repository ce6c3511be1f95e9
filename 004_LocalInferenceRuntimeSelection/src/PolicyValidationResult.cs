using System.Collections.Immutable;

namespace LocalInference.RuntimeSelection;

/// <summary>Represents structural and semantic validation outcome.</summary>
public sealed record PolicyValidationResult(
    bool IsValid,
    string? DocumentKind,
    int? SchemaVersion,
    IReadOnlyList<PolicyValidationError> Errors)
{
    /// <summary>Creates a successful validation result.</summary>
    public static PolicyValidationResult Valid(string kind, int? version = 1) =>
        new(true, kind, version, Array.Empty<PolicyValidationError>());
}
