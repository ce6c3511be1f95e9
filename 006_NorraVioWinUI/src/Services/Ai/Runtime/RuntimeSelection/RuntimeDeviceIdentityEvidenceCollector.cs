using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Turns the devices llama-server lists into the identity evidence the reconciler matches against
/// the hardware snapshot. The CPU entry is left out: it is not a runtime device to map. A known
/// physical id is passed as the stable id, so the reconciler can match it exactly.
/// </summary>
public sealed class RuntimeDeviceIdentityEvidenceCollector
{
    public ValueTask<IReadOnlyList<LlamaRuntimeDeviceEvidence>> CollectAsync(IReadOnlyList<LlamaCppDeviceInfo> devices, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<LlamaRuntimeDeviceEvidence> evidence = devices
            .Where(device => !device.IsCpu)
            .Select(device => new LlamaRuntimeDeviceEvidence(
                device.DeviceId,
                device.Backend,
                device.DisplayName,
                device.Vendor,
                device.TotalMemoryMiB,
                string.IsNullOrWhiteSpace(device.PhysicalDeviceId) ? null : device.PhysicalDeviceId))
            .ToArray();
        return ValueTask.FromResult(evidence);
    }
}
