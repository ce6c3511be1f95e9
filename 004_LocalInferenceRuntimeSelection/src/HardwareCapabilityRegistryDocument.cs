/*
 * Immutable top-level registry record that pairs header metadata with a source catalog and the
 * entry list; GeneratedAt may be absent.
 */
namespace LocalInference.RuntimeSelection;

public sealed record HardwareCapabilityRegistryDocument(
    int SchemaVersion,
    string RegistryId,
    string DataVersion,
    string Lifecycle,
    DateTimeOffset? GeneratedAt,
    string Description,
    IReadOnlyList<SourceReference> SourceCatalog,
    IReadOnlyList<HardwareCapabilityEntry> Entries);
