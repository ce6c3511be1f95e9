/*
 * Recommends which whisper.cpp command variants to try, based on remembered probe outcomes and the
 * user's device mode, and classifies devices by name and backend. Health records and backend facts
 * sit in two in-memory lists guarded by one lock. RecordHealth writes a record both to that list
 * and to the machine runtime store, and GetHealthRecords merges the two sources. Recommendations
 * read only the in-memory list, so they see only records passed to RecordHealth on this instance.
 * File fingerprints come from path, size and write time rather than from file contents.
 */
using NorraVio.WinUI.Models.Ai;
using System.Security.Cryptography;
using System.Text;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class LocalRuntimeDeviceAdvisor : ILocalRuntimeDeviceAdvisor
{
    private readonly ILocalMachineRuntimeStore _runtimeStore;
    /// <summary>
    /// Holds one record per key of runtime, modality, settings fingerprint, device, variant and
    /// flags. Executable and model fingerprints are not part of that key, so a newer record for
    /// another executable replaces an older one with the same other fields.
    /// </summary>
    private readonly List<LocalRuntimeDeviceHealthRecord> _healthRecords = [];
    /// <summary>
    /// Holds one fact per runtime, executable fingerprint, backend, device and detection source.
    /// Facts are kept in memory only and are not sent to the store.
    /// </summary>
    private readonly List<LocalRuntimeBackendFact> _backendFacts = [];
    /// <summary>
    /// Guards both lists, because recording and reading may happen on different threads.
    /// </summary>
    private readonly object _gate = new();

    public LocalRuntimeDeviceAdvisor(ILocalMachineRuntimeStore runtimeStore)
    {
        _runtimeStore = runtimeStore;
    }

    /// <summary>
    /// Returns variants in the order they should be tried. With Auto mode and no history, the
    /// result is [A-default-auto, B-no-gpu-ng]. If A crashed or failed for this exact
    /// configuration, the result is [B]. If B previously succeeded, the result is [B] alone,
    /// because AddUnique drops the second B.
    /// </summary>
    public IReadOnlyList<LocalRuntimeProbeVariant> RecommendWhisperCppCliVariants(LocalRuntimeDeviceRecommendationRequest request)
    {
        var variants = new List<LocalRuntimeProbeVariant>();
        // A match needs equal runtime, modality, executable, model and settings fingerprints, a
        // Result of "Success" and the production flag. The most recently tested match wins.
        var previousExactDefault = FindExactHealth(request, "Success")
            .Where(static record => record.RecommendedForProduction)
            .OrderByDescending(static record => record.LastTestedUtc)
            .FirstOrDefault();
        if (previousExactDefault is not null)
        {
            // The stored variant id is reused as given. The no-GPU switch is inferred only from
            // the flags key, so a record with any other flags becomes a default-device variant.
            variants.Add(CreateWhisperVariant(
                previousExactDefault.ProbeVariantId,
                string.Equals(previousExactDefault.FlagsKey, "no-gpu-ng", StringComparison.OrdinalIgnoreCase),
                "previous exact synthetic probe succeeded"));
        }

        // The earlier success, if any, stays ahead of the CPU variant. So a past success with A
        // still yields [A, B] in CPU mode.
        if (string.Equals(request.UserDeviceMode, "CPU", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(variants, CreateWhisperVariant("B-no-gpu-ng", forceNoGpu: true, reason: "CPU mode requested"));
            return variants;
        }

        // Any mode other than "CPU" or "GPU", including an empty one, falls through to the Auto
        // logic below.
        if (string.Equals(request.UserDeviceMode, "GPU", StringComparison.OrdinalIgnoreCase))
        {
            // Returns without adding B, so GPU mode never gets a CPU variant unless a past success
            // supplies one.
            AddUnique(variants, CreateWhisperVariant("A-default-auto", forceNoGpu: false, reason: "GPU mode requested; CPU fallback is not automatic"));
            return variants;
        }

        // Looks only at variant A. A crash or failure recorded for B does not remove B from the
        // list.
        var defaultBad = FindExactHealth(request, "Crash").Concat(FindExactHealth(request, "Failed")).Any(record =>
            string.Equals(record.ProbeVariantId, "A-default-auto", StringComparison.OrdinalIgnoreCase));
        if (!defaultBad)
        {
            AddUnique(variants, CreateWhisperVariant("A-default-auto", forceNoGpu: false, reason: "Auto mode starts with the default whisper.cpp command"));
        }

        // In Auto mode B is always the last fallback, and its reason depends on whether A was
        // ruled out.
        AddUnique(variants, CreateWhisperVariant(
            "B-no-gpu-ng",
            forceNoGpu: true,
            reason: defaultBad
                ? "default GPU path is unhealthy for this exact configuration"
                : "Auto mode fallback after a native GPU/backend crash"));
        return variants;
    }

    /// <summary>
    /// A null record is ignored. A blank MachineKey is filled in on the caller's object itself. Any
    /// earlier record with the same key is removed before this one is added, and the store is then
    /// asked to save it.
    /// </summary>
    public void RecordHealth(LocalRuntimeDeviceHealthRecord record)
    {
        if (record is null)
        {
            return;
        }

        // The identity is fetched even when the record already carries a key.
        var machine = _runtimeStore.GetMachineIdentity();
        record.MachineKey = string.IsNullOrWhiteSpace(record.MachineKey) ? machine.MachineKey : record.MachineKey;
        lock (_gate)
        {
            _healthRecords.RemoveAll(existing =>
                string.Equals(existing.RuntimeKind, record.RuntimeKind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.TaskModality, record.TaskModality, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.SettingsFingerprint, record.SettingsFingerprint, StringComparison.Ordinal) &&
                string.Equals(existing.DeviceId, record.DeviceId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.ProbeVariantId, record.ProbeVariantId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.FlagsKey, record.FlagsKey, StringComparison.OrdinalIgnoreCase));
            _healthRecords.Add(record);
        }

        // This runs outside the lock, so calls to the store are not serialized by _gate.
        _runtimeStore.SaveDeviceHealth(record);
    }

    /// <summary>
    /// A null fact is ignored. A fact with the same key as an existing one replaces it.
    /// </summary>
    public void RecordBackendFact(LocalRuntimeBackendFact fact)
    {
        if (fact is null)
        {
            return;
        }

        lock (_gate)
        {
            _backendFacts.RemoveAll(existing =>
                string.Equals(existing.RuntimeKind, fact.RuntimeKind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.ExecutableFingerprint, fact.ExecutableFingerprint, StringComparison.Ordinal) &&
                string.Equals(existing.BackendKind, fact.BackendKind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.DeviceId, fact.DeviceId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.DetectionSource, fact.DetectionSource, StringComparison.OrdinalIgnoreCase));
            _backendFacts.Add(fact);
        }
    }

    /// <summary>
    /// Joins the in-memory records with the persisted ones for the current machine key and keeps
    /// the newest record per key. Because Concat puts in-memory records first and OrderByDescending
    /// is stable, an in-memory record wins a tie on LastTestedUtc. The grouping ignores case, so
    /// two settings fingerprints that differ only in case collapse here, even though RecordHealth
    /// kept them apart.
    /// </summary>
    public IReadOnlyList<LocalRuntimeDeviceHealthRecord> GetHealthRecords()
    {
        var machine = _runtimeStore.GetMachineIdentity();
        var persisted = _runtimeStore.GetDeviceHealthRecords(machine.MachineKey);
        lock (_gate)
        {
            return _healthRecords
                .Concat(persisted)
                .GroupBy(static record => string.Join("|", record.MachineKey, record.RuntimeKind, record.TaskModality, record.SettingsFingerprint, record.DeviceId, record.ProbeVariantId, record.FlagsKey), StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.OrderByDescending(static record => record.LastTestedUtc).First())
                .ToList();
        }
    }

    /// <summary>
    /// For example, "NVIDIA GeForce RTX 4070" with the "CUDA" backend gives vendor NVIDIA and
    /// "DiscreteGpu,CudaGpu", unless the capability rule marks the device integrated. A blank name
    /// with no rule class gives "UnknownGpu".
    /// </summary>
    public LocalRuntimeDeviceCandidate ClassifyDevice(string deviceId, string deviceName, string backendKind)
    {
        deviceName ??= string.Empty;
        backendKind ??= string.Empty;
        // A device counts as CPU if the backend is CPU, the id is "none", or the name contains
        // "CPU". The capability rule is then looked up with "CPU" for both name and backend.
        var cpu = string.Equals(backendKind, "CPU", StringComparison.OrdinalIgnoreCase)
            || string.Equals(deviceId, "none", StringComparison.OrdinalIgnoreCase)
            || deviceName.Contains("CPU", StringComparison.OrdinalIgnoreCase);
        var vendor = DetectVendor(deviceName);
        var rule = LocalGpuCapabilityRules.Match(cpu ? "CPU" : deviceName, cpu ? "CPU" : backendKind);
        var classification = new List<string>();
        if (cpu)
        {
            classification.Add("CPU");
        }
        else if (string.Equals(rule?.DeviceClass, "IntegratedGpu", StringComparison.OrdinalIgnoreCase) || IsIntegratedGpuName(deviceName))
        {
            classification.Add("IntegratedGpu");
        }
        else if (string.Equals(rule?.DeviceClass, "DiscreteGpu", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(deviceName))
        {
            classification.Add("DiscreteGpu");
        }
        else
        {
            classification.Add("UnknownGpu");
        }

        if (string.Equals(backendKind, "CUDA", StringComparison.OrdinalIgnoreCase))
        {
            classification.Add("CudaGpu");
        }
        else if (string.Equals(backendKind, "Vulkan", StringComparison.OrdinalIgnoreCase))
        {
            classification.Add("VulkanGpu");
        }

        return new LocalRuntimeDeviceCandidate
        {
            DeviceId = deviceId ?? string.Empty,
            DeviceName = deviceName,
            BackendKind = cpu ? "CPU" : backendKind,
            Vendor = vendor,
            Classification = string.Join(",", classification.Distinct(StringComparer.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// Hashes "fullpath|length|ticks" with SHA-256 into 64 uppercase hex characters. Touching,
    /// moving or resizing the file changes the fingerprint; editing content that keeps the same
    /// size and write time does not. A blank or missing path, or one of the listed I/O errors,
    /// yields an empty string.
    /// </summary>
    public static string BuildFileFingerprint(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return string.Empty;
            }

            var file = new FileInfo(path);
            var material = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// ToList runs inside the lock, so callers enumerate a snapshot. A lazy Where would read the
    /// list after the lock has been released. Device and flags are not part of the match.
    /// </summary>
    private IEnumerable<LocalRuntimeDeviceHealthRecord> FindExactHealth(LocalRuntimeDeviceRecommendationRequest request, string result)
    {
        lock (_gate)
        {
            return _healthRecords.Where(record =>
                    string.Equals(record.RuntimeKind, request.RuntimeKind, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(record.TaskModality, request.TaskModality, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(record.ExecutableFingerprint, request.ExecutableFingerprint, StringComparison.Ordinal) &&
                    string.Equals(record.ModelFingerprint, request.ModelFingerprint, StringComparison.Ordinal) &&
                    string.Equals(record.SettingsFingerprint, request.SettingsFingerprint, StringComparison.Ordinal) &&
                    string.Equals(record.Result, result, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    /// <summary>
    /// The one flag picks every device field at once, so a CPU variant and a default variant never
    /// mix fields.
    /// </summary>
    private static LocalRuntimeProbeVariant CreateWhisperVariant(string variantId, bool forceNoGpu, string reason)
    {
        return new LocalRuntimeProbeVariant
        {
            VariantId = variantId,
            DeviceId = forceNoGpu ? "cpu-no-gpu" : "default-auto",
            DeviceName = forceNoGpu ? "CPU/no-GPU" : "Default whisper.cpp device selection",
            BackendKind = forceNoGpu ? "CPU" : "Unknown",
            DeviceMode = forceNoGpu ? "CPU/no-GPU" : "Auto GPU/default",
            FlagsKey = forceNoGpu ? "no-gpu-ng" : "default",
            ForceNoGpu = forceNoGpu,
            RecommendationReason = reason
        };
    }

    /// <summary>
    /// Ids are compared ignoring case, and the first variant added is kept, along with its reason.
    /// </summary>
    private static void AddUnique(List<LocalRuntimeProbeVariant> variants, LocalRuntimeProbeVariant candidate)
    {
        if (!variants.Any(variant => string.Equals(variant.VariantId, candidate.VariantId, StringComparison.OrdinalIgnoreCase)))
        {
            variants.Add(candidate);
        }
    }

    /// <summary>
    /// Checks run in order, NVIDIA first. A name containing both "AMD" and "RTX" is reported as
    /// NVIDIA. "Arc" is a plain substring test, so any name that contains those letters counts as
    /// Intel.
    /// </summary>
    private static string DetectVendor(string name)
    {
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || name.Contains("RTX", StringComparison.OrdinalIgnoreCase) || name.Contains("GTX", StringComparison.OrdinalIgnoreCase) || name.Contains("Quadro", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA";
        }

        if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
        {
            return "AMD";
        }

        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase) || name.Contains("Arc", StringComparison.OrdinalIgnoreCase) || name.Contains("Iris", StringComparison.OrdinalIgnoreCase) || name.Contains("UHD", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel";
        }

        return "Unknown";
    }

    /// <summary>
    /// Substring checks only. For example, "AMD Radeon 780M" and "Intel Iris Xe" are both treated
    /// as integrated.
    /// </summary>
    private static bool IsIntegratedGpuName(string name)
    {
        return name.Contains("Integrated", StringComparison.OrdinalIgnoreCase)
            || name.Contains("UHD", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Iris", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Intel Xe", StringComparison.OrdinalIgnoreCase)
            || name.Contains("APU", StringComparison.OrdinalIgnoreCase)
            || name.Contains("780M", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The fingerprints are matched exactly, with case. UserDeviceMode means CPU or GPU, ignoring case;
/// any other value means Auto.
/// </summary>
public sealed class LocalRuntimeDeviceRecommendationRequest
{
    public string RuntimeKind { get; set; } = string.Empty;

    public string TaskModality { get; set; } = string.Empty;

    public string ExecutableFingerprint { get; set; } = string.Empty;

    public string ModelFingerprint { get; set; } = string.Empty;

    public string SettingsFingerprint { get; set; } = string.Empty;

    public string UserDeviceMode { get; set; } = string.Empty;
}

public sealed class LocalRuntimeProbeVariant
{
    public string VariantId { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string BackendKind { get; set; } = string.Empty;

    public bool ForceNoGpu { get; set; }

    public string DeviceMode { get; set; } = string.Empty;

    public string FlagsKey { get; set; } = string.Empty;

    public string RecommendationReason { get; set; } = string.Empty;
}

public sealed class LocalRuntimeDeviceCandidate
{
    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string BackendKind { get; set; } = string.Empty;

    public string Classification { get; set; } = string.Empty;
}

/// <summary>
/// Each new instance gets a fresh id and a LastTestedUtc set to the time it was created. Result is
/// compared against "Success", "Crash" and "Failed", ignoring case.
/// </summary>
public sealed class LocalRuntimeDeviceHealthRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string MachineKey { get; set; } = string.Empty;

    public string RuntimeKind { get; set; } = string.Empty;

    public string TaskModality { get; set; } = string.Empty;

    public string ModelTier { get; set; } = string.Empty;

    public string ModelFileName { get; set; } = string.Empty;

    public string ModelFileFingerprint { get; set; } = string.Empty;

    public string ExecutableFingerprint { get; set; } = string.Empty;

    public string ModelFingerprint { get; set; } = string.Empty;

    public string SettingsFingerprint { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string BackendKind { get; set; } = string.Empty;

    public string DeviceClass { get; set; } = string.Empty;

    public string FlagsKey { get; set; } = string.Empty;

    public string ProbeVariantId { get; set; } = string.Empty;

    public string Result { get; set; } = string.Empty;

    public int? ExitCode { get; set; }

    public string FailureCategory { get; set; } = string.Empty;

    public DateTimeOffset LastTestedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset LastSuccessfulUseUtc { get; set; }

    public int SuccessCount { get; set; }

    public int FailureCount { get; set; }

    public bool PreferredForThisMachine { get; set; }

    public bool RecommendedForProduction { get; set; }
}

public sealed class LocalRuntimeBackendCompatibilityRule
{
    public string Id { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string DeviceNamePattern { get; set; }

    public string DeviceIdPattern { get; set; }

    public string BackendKind { get; set; } = string.Empty;

    public string RuntimeKind { get; set; } = string.Empty;

    public string TaskModality { get; set; } = string.Empty;

    public string MinSupportedBackendVersion { get; set; }

    public string MaxSupportedBackendVersion { get; set; }

    public string KnownBadBackendVersionRange { get; set; }

    public string KnownGoodBackendVersionRange { get; set; }

    public string Stability { get; set; } = "Unknown";

    public string Reason { get; set; } = string.Empty;

    public string Source { get; set; } = "BuiltIn";

    public DateTimeOffset? LastUpdatedUtc { get; set; }
}

/// <summary>
/// The id and detection time are set when the fact is constructed, not when it is recorded.
/// </summary>
public sealed class LocalRuntimeBackendFact
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string RuntimeKind { get; set; } = string.Empty;

    public string ExecutableFingerprint { get; set; } = string.Empty;

    public string BackendKind { get; set; } = string.Empty;

    public string BackendVersion { get; set; }

    public string DriverVersion { get; set; }

    public string BuildVersion { get; set; }

    public string DeviceId { get; set; }

    public string DeviceName { get; set; }

    public string DetectionSource { get; set; } = string.Empty;

    public DateTimeOffset DetectedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
