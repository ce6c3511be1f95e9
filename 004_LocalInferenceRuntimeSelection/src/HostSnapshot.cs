/*
 * Immutable host details; physical memory is required, while available memory is nullable.
 */
namespace LocalInference.RuntimeSelection;

public sealed record HostSnapshot(
    OsSnapshot Os,
    string ProcessArchitecture,
    string OsArchitecture,
    long PhysicalMemoryBytes,
    long? AvailableMemoryBytes,
    CpuSnapshot Cpu);
