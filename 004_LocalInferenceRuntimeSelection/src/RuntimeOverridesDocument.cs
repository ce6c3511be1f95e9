/*
 * Immutable record holding one runtime's override set, with its source references and version
 * metadata.
 */
namespace LocalInference.RuntimeSelection;

/// <summary>
/// Record equality compares both lists through their own Equals, not element by element.
/// </summary>
public sealed record RuntimeOverridesDocument(
    int SchemaVersion,
    string OverrideSetId,
    string RuntimeId,
    string DataVersion,
    string Lifecycle,
    DateTimeOffset? GeneratedAt,
    IReadOnlyList<SourceReference> SourceCatalog,
    IReadOnlyList<RuntimeOverride> Overrides);
