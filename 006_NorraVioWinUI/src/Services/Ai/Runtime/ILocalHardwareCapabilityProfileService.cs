/*
 * Resolves a hardware capability profile from GPU summaries and a list of benchmark measurements,
 * and separately records measurements and returns the recorded ones. Resolve receives its
 * measurements as an argument.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalHardwareCapabilityProfileService
{
    LocalHardwareCapabilityProfile Resolve(
        IReadOnlyList<LocalGpuSummary> gpus,
        IReadOnlyList<LocalHardwareBenchmarkRecord> measurements);

    void Record(LocalHardwareBenchmarkRecord measurement);

    IReadOnlyList<LocalHardwareBenchmarkRecord> GetMeasurements();
}

/// <summary>
/// String labels for the hardware classes, A to D. Code that compares classes should use these
/// constants rather than literal strings.
/// </summary>
public static class LocalHardwareClass
{
    public const string ClassA = "A";
    public const string ClassB = "B";
    public const string ClassC = "C";
    public const string ClassD = "D";
}
