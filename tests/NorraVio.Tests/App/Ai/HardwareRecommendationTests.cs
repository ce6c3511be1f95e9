/*
 * Calls LocalHardwareCapabilityProfileService.ResolveProfile with GPU summaries, and in one test
 * with benchmark records, and checks the class, the recommended context size and the evidence
 * source. Without usable measurements, the class follows the larger GPU's device kind and memory.
 * A completed, restart-reliable run on a listed device id takes precedence, and the class is then
 * taken from that device's memory.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The recommendation the hardware check shows for a summary of the machine's GPUs.
/// </summary>
public sealed class HardwareRecommendationTests
{
    [Fact]
    public void DiscreteTwelveGigabyteGpuGetsClassCWithItsContextSize()
    {
        // The integrated 2048 MiB GPU is outranked by the discrete 12288 MiB one, which falls into
        // class C with a 4096 context.
        var profile = LocalHardwareCapabilityProfileService.ResolveProfile(
        [
            Gpu("igpu", "Integrated GPU", 2048),
            Gpu("rtx", "Discrete GPU", 12288)
        ]);

        Assert.Equal("C", profile.ClassId);
        Assert.Equal(4096, profile.RecommendedContextSize);
        Assert.Equal("ConservativeHeuristic", profile.EvidenceSource);
    }

    /// <summary>
    /// The traced boundaries: a discrete GPU with 15360 MiB (15 GiB) is D, and one MiB less is C;
    /// 8192 is still C and 4096 is B. An integrated or unnamed device class gives A whatever its
    /// memory, the same as an empty list.
    /// </summary>
    [Theory]
    [InlineData("Discrete GPU", 15360, "D")]
    [InlineData("Discrete GPU", 15359, "C")]
    [InlineData("Discrete GPU", 8192, "C")]
    [InlineData("Discrete GPU", 4096, "B")]
    [InlineData("Integrated GPU", 32768, "A")]
    [InlineData("", 24576, "A")]
    public void ClassFollowsDeviceKindAndMemoryBoundaries(string deviceClass, long memoryMiB, string expectedClass)
        => Assert.Equal(expectedClass, LocalHardwareCapabilityProfileService.ResolveProfile([Gpu("gpu", deviceClass, memoryMiB)]).ClassId);

    [Fact]
    public void NoGpuFallsBackToCpuClass()
        => Assert.Equal("A", LocalHardwareCapabilityProfileService.ResolveProfile([]).ClassId);

    [Fact]
    public void OnlyAReliableMeasurementOnADetectedDeviceCountsAsEvidence()
    {
        var gpus = new[] { Gpu("small", "Discrete GPU", 6144), Gpu("large", "Discrete GPU", 16384) };
        var measured = LocalHardwareCapabilityProfileService.ResolveProfile(gpus, [Run("small", restartReliable: true)]);
        var unreliable = LocalHardwareCapabilityProfileService.ResolveProfile(gpus, [Run("small", restartReliable: false)]);
        var absentDevice = LocalHardwareCapabilityProfileService.ResolveProfile(gpus, [Run("gone", restartReliable: true)]);

        // A measured device outranks a larger unmeasured one; its class still comes from its memory.
        Assert.Equal(("B", "MeasuredLocalSuccess"), (measured.ClassId, measured.EvidenceSource));
        // A run that is not restart-reliable, or one on a device id not in the list, is ignored,
        // so the larger 16384 MiB GPU decides and gives D.
        Assert.Equal(("D", "ConservativeHeuristic"), (unreliable.ClassId, unreliable.EvidenceSource));
        Assert.Equal(("D", "ConservativeHeuristic"), (absentDevice.ClassId, absentDevice.EvidenceSource));
    }

    private static LocalGpuSummary Gpu(string id, string deviceClass, long memoryMiB)
        => new() { DeviceId = id, DisplayName = id, DeviceClass = deviceClass, TotalMemoryMiB = memoryMiB };

    /// <summary>
    /// Every record is completed and reports 20 output tokens per second; only the device id and
    /// the restart flag vary.
    /// </summary>
    private static LocalHardwareBenchmarkRecord Run(string deviceId, bool restartReliable)
        => new() { DeviceId = deviceId, Completed = true, RestartReliable = restartReliable, OutputTokensPerSecond = 20, CompletedAtUtc = DateTimeOffset.UtcNow };
}
