using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Maps a stored llama.cpp device selection (one id or a comma-separated list, as llama-server's
/// --device takes it) to the detected devices. An id matches a device's runtime id or its stable
/// selection id, ignoring case.
/// </summary>
public static class LlamaPhysicalDeviceSelection
{
    public static IReadOnlyList<LlamaCppDeviceInfo> Resolve(string? selectedDeviceId, IReadOnlyList<LlamaCppDeviceInfo> detectedDevices)
    {
        if (string.IsNullOrWhiteSpace(selectedDeviceId))
        {
            return [];
        }

        var ids = selectedDeviceId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return detectedDevices
            .Where(device => ids.Any(id =>
                string.Equals(id, device.DeviceId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, device.SelectionId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}
