/*
 * Classifies the local machine into one of four capability classes, A to D, from its detected GPUs
 * and stored benchmark runs, and returns a profile with a model tier, a context size and guidance
 * text. ResolveProfile keeps only runs that completed, restarted reliably and belong to a GPU
 * detected now. It picks the strongest GPU with DeviceStrength, where a benchmarked device
 * outranks any unbenchmarked one, and then classes that GPU by its device class and reported
 * memory alone. Record validates a run before handing it to the injected store, and
 * GetMeasurements reads runs back under the store's current machine key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class LocalHardwareCapabilityProfileService : ILocalHardwareCapabilityProfileService
{
    /// <summary>
    /// 15360 MiB is 15 × 1024 MiB; a discrete GPU reporting at least this much is classed D.
    /// </summary>
    public const long ClassDMinimumReportedVramMiB = 15360L;
    private readonly ILocalMachineRuntimeStore _store;
    public LocalHardwareCapabilityProfileService(ILocalMachineRuntimeStore store) { _store = store; }
    /// <summary>
    /// Passes the caller's measurements straight through; the store is not read here.
    /// </summary>
    public LocalHardwareCapabilityProfile Resolve(IReadOnlyList<LocalGpuSummary> gpus, IReadOnlyList<LocalHardwareBenchmarkRecord> measurements) => ResolveProfile(gpus, measurements);

    /// <summary>
    /// Validation runs before saving, so a rejected record throws ArgumentException and nothing
    /// reaches the store.
    /// </summary>
    public void Record(LocalHardwareBenchmarkRecord measurement)
    {
        ArgumentNullException.ThrowIfNull(measurement);
        ValidateMeasurement(measurement);
        _store.SaveHardwareBenchmark(measurement);
    }

    /// <summary>
    /// The machine identity is fetched from the store on every call, so only runs saved under the
    /// current machine key are returned.
    /// </summary>
    public IReadOnlyList<LocalHardwareBenchmarkRecord> GetMeasurements() => _store.GetHardwareBenchmarks(_store.GetMachineIdentity().MachineKey);

    public static LocalHardwareCapabilityProfile ResolveProfile(IReadOnlyList<LocalGpuSummary> gpus, IReadOnlyList<LocalHardwareBenchmarkRecord>? measurements = null)
    {
        var detected = gpus ?? Array.Empty<LocalGpuSummary>();
        // Blank device IDs are dropped, so benchmarks with a blank DeviceId can never match a
        // detected GPU; matching ignores case.
        var detectedIds = detected.Select(gpu => gpu.DeviceId).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Newest first, so the FirstOrDefault below yields the latest qualifying run for the
        // chosen device.
        var successful = (measurements ?? Array.Empty<LocalHardwareBenchmarkRecord>()).Where(item => item.Completed && item.RestartReliable && detectedIds.Contains(item.DeviceId)).OrderByDescending(item => item.CompletedAtUtc).ToList();
        // Equal strength falls back to larger memory; with no GPUs this is null and the class
        // resolves to A.
        var strongest = detected.OrderByDescending(gpu => DeviceStrength(gpu, successful)).ThenByDescending(gpu => gpu.TotalMemoryMiB).FirstOrDefault();
        var classId = ResolveClass(strongest);
        // Evidence counts only if it belongs to the chosen GPU; a run on a weaker device leaves
        // the source heuristic.
        var measured = successful.FirstOrDefault(item => strongest is not null && string.Equals(item.DeviceId, strongest.DeviceId, StringComparison.OrdinalIgnoreCase));
        var source = measured is null ? "ConservativeHeuristic" : "MeasuredLocalSuccess";
        // The default arm covers "A", so the class always comes out as A, B, C or D.
        return classId switch
        {
            "D" => new() { ClassId = classId, DisplayName = "Class D — 16 GB+ VRAM", ModelTier = "Larger local text models", RecommendedContextSize = 8192, VisionGuidance = "Higher-quality local vision is expected to be practical.", WhisperProfile = "Medium or larger local profile where verified", EvidenceSource = source, EvidenceCompletedAtUtc = measured?.CompletedAtUtc },
            "C" => new() { ClassId = classId, DisplayName = "Class C — 8–12 GB VRAM", ModelTier = "Default local text model", RecommendedContextSize = 4096, VisionGuidance = "Practical local vision is expected.", WhisperProfile = "Small/medium local profile where verified", EvidenceSource = source, EvidenceCompletedAtUtc = measured?.CompletedAtUtc },
            "B" => new() { ClassId = classId, DisplayName = "Class B — small dedicated GPU", ModelTier = "Light text model; constrained Default use", RecommendedContextSize = 3072, VisionGuidance = "Use constrained image/page workloads only after verification.", WhisperProfile = "Small local profile", EvidenceSource = source, EvidenceCompletedAtUtc = measured?.CompletedAtUtc },
            _ => new() { ClassId = "A", DisplayName = "Class A — CPU / integrated GPU", ModelTier = "Light text model", RecommendedContextSize = 2048, VisionGuidance = "Vision is unavailable or explicitly slow until measured locally.", WhisperProfile = "Optional CPU small/tiny profile", EvidenceSource = source, EvidenceCompletedAtUtc = measured?.CompletedAtUtc }
        };
    }

    /// <summary>
    /// Ranks qualifying runs by production recommendation, then cancellation recovery, then
    /// throughput, then shortest duration, then recency. A duration of zero or less sorts as
    /// double.MaxValue, so a 500 ms run beats one recorded as 0.
    /// </summary>
    public static LocalHardwareBenchmarkRecord? FindBestMeasuredSuccess(IReadOnlyList<LocalHardwareBenchmarkRecord> measurements, IReadOnlyCollection<string> detectedDeviceIds) => (measurements ?? Array.Empty<LocalHardwareBenchmarkRecord>()).Where(item => item.Completed && item.RestartReliable && detectedDeviceIds.Contains(item.DeviceId, StringComparer.OrdinalIgnoreCase)).OrderByDescending(item => item.RecommendedForProduction).ThenByDescending(item => item.CancellationRecovered).ThenByDescending(item => item.OutputTokensPerSecond).ThenBy(item => item.TotalTaskDurationMs <= 0 ? double.MaxValue : item.TotalTaskDurationMs).ThenByDescending(item => item.CompletedAtUtc).FirstOrDefault();
    /// <summary>
    /// All four identifiers must be non-blank, and all nine numeric fields must be finite and
    /// non-negative; zero passes. Completed, MachineKey and the fingerprints are not checked.
    /// </summary>
    public static void ValidateMeasurement(LocalHardwareBenchmarkRecord measurement)
    {
        if (string.IsNullOrWhiteSpace(measurement.StandardTaskId) || string.IsNullOrWhiteSpace(measurement.RuntimeKind) || string.IsNullOrWhiteSpace(measurement.TaskModality) || string.IsNullOrWhiteSpace(measurement.DeviceId)) throw new ArgumentException("A benchmark requires task, runtime, modality, and device identifiers.", nameof(measurement));
        if (new[] { measurement.RuntimeStartupMs, measurement.ModelLoadMs, measurement.FirstTokenLatencyMs, measurement.OutputTokensPerSecond, measurement.TotalTaskDurationMs, measurement.PeakRamMiB, measurement.PeakVramMiB, measurement.ImagePageProcessingMs, measurement.AudioProcessingRatio }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0)) throw new ArgumentException("Benchmark measurements must be finite non-negative values.", nameof(measurement));
    }

    /// <summary>
    /// Only a device class of "Discrete GPU" (ignoring case) can reach B to D; null, integrated or
    /// any other class gives A. For a discrete GPU, 8191 MiB gives B, 8192 gives C, and 15360 gives
    /// D.
    /// </summary>
    private static string ResolveClass(LocalGpuSummary? gpu)
    {
        if (gpu is null || string.Equals(gpu.DeviceClass, "Integrated GPU", StringComparison.OrdinalIgnoreCase)) return "A";
        if (!string.Equals(gpu.DeviceClass, "Discrete GPU", StringComparison.OrdinalIgnoreCase)) return "A";
        return gpu.TotalMemoryMiB >= ClassDMinimumReportedVramMiB ? "D" : gpu.TotalMemoryMiB >= 8192L ? "C" : "B";
    }

    /// <summary>
    /// Scores a GPU by tier. A benchmarked device scores 1,000,000, plus 100,000 if
    /// production-recommended, plus tokens per second. Otherwise a discrete GPU scores 100,000 plus
    /// its MiB, an integrated one 10,000 plus its MiB, and anything else its MiB. For example, an
    /// integrated GPU benchmarked at 20 tokens/s scores 1,000,020, which beats an unbenchmarked
    /// 24576 MiB discrete card at 124,576.
    /// </summary>
    private static double DeviceStrength(LocalGpuSummary gpu, IReadOnlyList<LocalHardwareBenchmarkRecord> successful)
    {
        var best = successful.Where(item => string.Equals(item.DeviceId, gpu.DeviceId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(item => item.RecommendedForProduction).ThenByDescending(item => item.OutputTokensPerSecond).FirstOrDefault();
        if (best is not null) return 1_000_000 + (best.RecommendedForProduction ? 100_000 : 0) + best.OutputTokensPerSecond;
        return string.Equals(gpu.DeviceClass, "Discrete GPU", StringComparison.OrdinalIgnoreCase) ? 100_000 + gpu.TotalMemoryMiB : string.Equals(gpu.DeviceClass, "Integrated GPU", StringComparison.OrdinalIgnoreCase) ? 10_000 + gpu.TotalMemoryMiB : gpu.TotalMemoryMiB;
    }
}

/// <summary>
/// Defaults describe class A on heuristic evidence; EvidenceCompletedAtUtc stays null unless a
/// measured run backs the profile.
/// </summary>
public sealed class LocalHardwareCapabilityProfile
{
    public string ClassId { get; set; } = "A";
    public string DisplayName { get; set; } = string.Empty;
    public string ModelTier { get; set; } = string.Empty;
    public int RecommendedContextSize { get; set; }
    public string VisionGuidance { get; set; } = string.Empty;
    public string WhisperProfile { get; set; } = string.Empty;
    public string EvidenceSource { get; set; } = "ConservativeHeuristic";
    public DateTimeOffset? EvidenceCompletedAtUtc { get; set; }
}
/// <summary>
/// Each record gets a fresh 32-hex-digit Id when constructed.
/// </summary>
public sealed class LocalHardwareBenchmarkRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string MachineKey { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = 1;
    public string StandardTaskId { get; set; } = string.Empty;
    public string RuntimeKind { get; set; } = string.Empty;
    public string TaskModality { get; set; } = string.Empty;
    public string ModelTier { get; set; } = string.Empty;
    public string ModelFingerprint { get; set; } = string.Empty;
    public string SettingsFingerprint { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceClass { get; set; } = string.Empty;
    public bool Completed { get; set; }
    public double RuntimeStartupMs { get; set; }
    public double ModelLoadMs { get; set; }
    public double FirstTokenLatencyMs { get; set; }
    public double OutputTokensPerSecond { get; set; }
    public double TotalTaskDurationMs { get; set; }
    public double PeakRamMiB { get; set; }
    public double PeakVramMiB { get; set; }
    public double ImagePageProcessingMs { get; set; }
    public double AudioProcessingRatio { get; set; }
    public bool CancellationRecovered { get; set; }
    public bool RestartReliable { get; set; }
    public bool RecommendedForProduction { get; set; }
    public string FailureCategory { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to construction time, so a run whose completion time is never set still takes part
    /// in newest-first ordering at that time.
    /// </summary>
    public DateTimeOffset CompletedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
