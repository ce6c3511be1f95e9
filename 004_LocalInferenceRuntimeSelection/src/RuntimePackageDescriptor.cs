namespace LocalInference.RuntimeSelection;

/// <summary>
/// Describes a runtime package candidate in normalized form for suitability evaluation.
/// </summary>
/// <param name="RuntimeFamilyId">Canonical runtime family identifier (for example, GPU-CUDA-12).</param>
/// <param name="PackageVersion">Runtime version string from the manifest.</param>
/// <param name="HostArchitectures">CPU architectures this runtime can execute on.</param>
/// <param name="MinimumDriverVersion">Minimum driver version string required, if specified.</param>
/// <param name="MaximumDriverVersion">Maximum driver version string supported, if specified.</param>
/// <param name="RuntimeVersionRange">Optional SemVer range expression for compatible versions.</param>
/// <param name="Fingerprint">Fingerprint of the runtime package artifact.</param>
/// <param name="Metadata">Opaque extension metadata for registry and forward-looking filtering.</param>
public sealed record RuntimePackageDescriptor(
    string RuntimeFamilyId,
    string PackageVersion,
    IReadOnlyList<string> HostArchitectures,
    string? MinimumDriverVersion = null,
    string? MaximumDriverVersion = null,
    string? RuntimeVersionRange = null,
    string? Fingerprint = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
