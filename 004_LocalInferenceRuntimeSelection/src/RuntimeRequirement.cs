namespace LocalInference.RuntimeSelection;

/// <summary>
/// A user- or composer-supplied identity requirement. Each populated field
/// constrains the matching descriptor identity field; null fields are
/// "don't care".
/// </summary>
public sealed record RuntimeRequirement(
    string RuntimeId,
    string RuntimeFamilyId,
    string BackendFamily,
    string HostArchitecture,
    string TargetDeviceId);
