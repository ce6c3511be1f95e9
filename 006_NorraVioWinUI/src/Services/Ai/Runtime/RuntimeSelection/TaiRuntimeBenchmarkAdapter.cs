/*
 * Answers benchmark requests from stored measurements instead of running a benchmark.
 * GetBenchmarkAsync passes all stored records and the current identity context to SelectRecord. It
 * then wraps the outcome in an already-completed ValueTask as either a Passed result carrying
 * tokens per second or a NotRun result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>Returns persisted performance values only when runtime, device and model identity match.</summary>
public sealed class TaiRuntimeBenchmarkAdapter : IRuntimeBenchmarkProvider
{
    private readonly ILocalHardwareCapabilityProfileService _measurements;
    private readonly TaiRuntimeIdentityContextAccessor _identityContext;
    public TaiRuntimeBenchmarkAdapter(ILocalHardwareCapabilityProfileService measurements, TaiRuntimeIdentityContextAccessor identityContext)
    { _measurements = measurements; _identityContext = identityContext; }
    public ValueTask<RuntimeBenchmarkResult> GetBenchmarkAsync(string family, string deviceId, WorkloadProfile workload, CancellationToken ct = default)
    {
        // Cancellation is checked once, before the lookup; the lookup itself is synchronous.
        ct.ThrowIfCancellationRequested();
        var record = SelectRecord(_measurements.GetMeasurements(), family, deviceId, workload?.ModelClass, _identityContext.Current);
        // With no matching record the result is NotRun with no value and the current time, not
        // an error.
        return ValueTask.FromResult(record is null
            ? new RuntimeBenchmarkResult(family, deviceId, workload?.ModelClass, "tokensPerSecond", null, null, null, DateTimeOffset.UtcNow, RuntimeBenchmarkStatus.NotRun, "TAI.BENCHMARK_IDENTITY_INSUFFICIENT")
            : new RuntimeBenchmarkResult(family, deviceId, workload?.ModelClass, "tokensPerSecond", record.OutputTokensPerSecond, null, null, record.CompletedAtUtc, RuntimeBenchmarkStatus.Passed, "TAI.PERSISTED_BENCHMARK"));
    }
    /// <summary>
    /// Returns null at once for a family with no known backend. Otherwise it keeps completed
    /// records whose RuntimeKind contains the family or backend name, filters them by device and
    /// model, and returns the most recent one.
    /// </summary>
    public static LocalHardwareBenchmarkRecord? SelectRecord(IReadOnlyList<LocalHardwareBenchmarkRecord> records, string family, string physicalOrRuntimeDeviceId, string? modelClass, TaiRuntimeIdentityContext context)
    {
        var backend = TaiRuntimeFamily.Backend(family);
        if (backend is null) return null;
        // Translates the incoming id into the runtime device id that stored records use.
        var runtimeDeviceId = context.ToRuntimeDeviceId(physicalOrRuntimeDeviceId, family);
        return records.Where(x => x.Completed)
            .Where(x => x.RuntimeKind.Contains(family, StringComparison.OrdinalIgnoreCase) || x.RuntimeKind.Contains(backend, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(physicalOrRuntimeDeviceId) || (!string.IsNullOrWhiteSpace(runtimeDeviceId) && string.Equals(x.DeviceId, runtimeDeviceId, StringComparison.OrdinalIgnoreCase)))
            .Where(x => string.IsNullOrWhiteSpace(modelClass) || string.IsNullOrWhiteSpace(x.ModelTier) || string.Equals(x.ModelTier, modelClass, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.CompletedAtUtc).FirstOrDefault();
    }
}
