/*
 * Immutable records holding operating-system and CPU details captured for the host.
 */
namespace LocalInference.RuntimeSelection;
public sealed record OsSnapshot(string Family,string Version,string Build);
public sealed record CpuSnapshot(string Vendor,string Architecture,string Family,string Model,string Name,IReadOnlyList<string> InstructionSets);
