namespace LocalInference.RuntimeSelection;

/// <summary>
/// Manifest of a runtime-selection policy bundle: its components and how they are activated.
/// </summary>
public sealed record PolicyBundleManifest(
    int SchemaVersion,
    IReadOnlyList<PolicyBundleComponent> Components,
    PolicyBundleActivation Activation);

/// <summary>
/// One policy document of a bundle, addressed by path and pinned by its SHA-256.
/// </summary>
public sealed record PolicyBundleComponent(
    string Id,
    string Kind,
    string Path,
    int SchemaVersion,
    string DataVersion,
    string Sha256,
    string? RuntimeId = null,
    IReadOnlyList<PolicyBundleDependency>? Requires = null);

public sealed record PolicyBundleActivation(string Mode, string RollbackPolicy);
