using System.Runtime.InteropServices;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Describes this computer for the AI settings: operating system, memory and the devices the
/// configured llama.cpp runtime reports. The best device is recommended by free memory, with
/// discrete GPUs before integrated ones and the CPU last.
/// </summary>
public sealed class LocalHardwareSummaryService : ILocalHardwareSummaryService
{
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly ILlamaCppRuntimeService _llamaRuntime;
    private readonly ILocalHardwareCapabilityProfileService _capabilityProfiles;

    public LocalHardwareSummaryService(
        IMachineAiConfigurationService machineConfiguration,
        ILlamaCppRuntimeService llamaRuntime,
        ILocalHardwareCapabilityProfileService capabilityProfiles)
    {
        _machineConfiguration = machineConfiguration;
        _llamaRuntime = llamaRuntime;
        _capabilityProfiles = capabilityProfiles;
    }

    public async Task<LocalHardwareSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        var settings = _machineConfiguration.IsInitialized ? _machineConfiguration.Current.LlamaCppSettings : new LlamaCppSettings().Normalize();
        var executableConfigured = !string.IsNullOrWhiteSpace(settings.ExecutablePath) && File.Exists(settings.ExecutablePath);
        var devices = await _llamaRuntime.DetectDevicesAsync(settings, ct).ConfigureAwait(false);
        var gpus = devices.Where(device => !device.IsCpu).Select(device => new LocalGpuSummary
        {
            SelectionId = device.SelectionId,
            DeviceId = device.DeviceId,
            DisplayName = device.DisplayName,
            BackendKind = device.Backend,
            DeviceClass = device.IsIntegrated ? "Integrated" : "Discrete",
            TotalMemoryMiB = device.TotalMemoryMiB,
            FreeMemoryMiB = device.FreeMemoryMiB,
            MemorySummary = device.TotalMemoryMiB > 0 ? $"{device.FreeMemoryMiB} MiB free of {device.TotalMemoryMiB} MiB" : "Memory not reported"
        }).ToList();
        var best = gpus.OrderBy(gpu => gpu.DeviceClass == "Integrated").ThenByDescending(gpu => gpu.FreeMemoryMiB).FirstOrDefault();
        if (best is not null)
        {
            best.IsLikelyBestForLlama = true;
            best.RecommendationReason = "Most free memory among the detected graphics devices.";
        }

        var currentSelection = settings.SelectedDeviceId;
        var currentDisplay = devices.FirstOrDefault(device => string.Equals(device.SelectionId, currentSelection, StringComparison.OrdinalIgnoreCase)
            || string.Equals(device.DeviceId, currentSelection, StringComparison.OrdinalIgnoreCase))?.DisplayName
            ?? (string.Equals(currentSelection, "auto", StringComparison.OrdinalIgnoreCase) ? "Automatic" : currentSelection);
        var recommendation = new LocalHardwareRecommendation
        {
            HasRecommendation = best is not null,
            RecommendedDeviceId = best?.SelectionId ?? "none",
            RecommendedDeviceName = best?.DisplayName ?? "CPU",
            RecommendedBackendKind = best?.BackendKind ?? "CPU",
            Reason = best?.RecommendationReason ?? "No graphics device was reported; text AI runs on the CPU.",
            Warning = executableConfigured ? string.Empty : "The llama.cpp runtime is not configured, so graphics devices could not be listed.",
            CurrentSelectionDisplay = currentDisplay,
            CanApplyToLlamaCppSettings = best is not null,
            IsDifferentFromCurrentSelection = best is not null && !string.Equals(best.SelectionId, currentSelection, StringComparison.OrdinalIgnoreCase)
        };
        var totalRamMiB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        var summary = new LocalHardwareSummary
        {
            OperatingSystem = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            CpuSummary = $"{Environment.ProcessorCount} logical processors",
            TotalRamMiB = totalRamMiB,
            CudaAvailable = gpus.Any(gpu => gpu.BackendKind.StartsWith("CUDA", StringComparison.OrdinalIgnoreCase)),
            VulkanAvailable = gpus.Any(gpu => gpu.BackendKind.StartsWith("Vulkan", StringComparison.OrdinalIgnoreCase)),
            LlamaCppExecutableConfigured = executableConfigured,
            EldeNorProviderDisplay = executableConfigured ? "Controlled llama.cpp" : "Not configured",
            CurrentLlamaDeviceSelectionDisplay = currentDisplay,
            CurrentLlamaDeviceSelectionId = currentSelection,
            Gpus = gpus,
            HasIntegratedGpu = gpus.Any(gpu => gpu.DeviceClass == "Integrated"),
            HasDiscreteGpu = gpus.Any(gpu => gpu.DeviceClass == "Discrete"),
            RecommendedLlamaDeviceId = recommendation.RecommendedDeviceId,
            RecommendedLlamaDeviceName = recommendation.RecommendedDeviceName,
            HardwareWarning = recommendation.Warning,
            Recommendation = recommendation,
            CapabilityProfile = _capabilityProfiles.Resolve(gpus, _capabilityProfiles.GetMeasurements())
        };
        summary.DiagnosticsSummary = $"os={summary.OperatingSystem}; arch={summary.Architecture}; ramMiB={totalRamMiB}; gpus={gpus.Count}; recommended={recommendation.RecommendedDeviceId}; current={currentSelection}";
        return summary;
    }
}
