/*
 * Checks a profile's minimum RAM, VRAM and backend needs against reported hardware, adding one
 * failure code per unmet need; the target is eligible only when no code was added.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Evaluates minimum hardware requirements without performing selection policy,
/// installation, benchmarking, download, or activation.
/// </summary>
public sealed class AiHardwareEligibilityService : IAiHardwareEligibilityService
{
    public AiHardwareEligibilityResult Evaluate(AiExecutionProfile profile, AiExecutionTarget target, AiHardwareEligibilityInput hardware)
    {
        var failures = new List<string>();
        if (hardware.RamMiB < profile.Hardware.MinimumRamMiB)
            failures.Add("MinimumRamNotMet");
        // A VRAM minimum of zero or less means none is required, and a profile that allows CPU
        // fallback never fails on VRAM.
        if (profile.Hardware.MinimumVramMiB > 0 && hardware.VramMiB < profile.Hardware.MinimumVramMiB && !profile.Hardware.CpuFallback)
            failures.Add("MinimumVramNotMet");
        if (!hardware.AvailableBackendIds.Contains(target.BackendId))
            failures.Add("BackendUnavailable");
        return new AiHardwareEligibilityResult(failures.Count == 0, failures);
    }
}
