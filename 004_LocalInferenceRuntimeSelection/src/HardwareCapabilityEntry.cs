/*
 * Immutable positional record for one registry entry, holding its match clauses, facts and source
 * references; Notes is optional and defaults to null.
 */
namespace LocalInference.RuntimeSelection;

public sealed record HardwareCapabilityEntry(
    string Id,
    string DeviceKind,
    string DisplayName,
    string Vendor,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<HardwareMatchClause> Match,
    HardwareFacts Facts,
    string Confidence,
    IReadOnlyList<string> SourceRefs,
    IReadOnlyList<string>? Notes = null);
