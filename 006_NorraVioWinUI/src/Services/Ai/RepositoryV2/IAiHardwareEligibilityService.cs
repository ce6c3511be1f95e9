using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Adapts existing AI-Core hardware evidence without adding SKU or architecture constraints.
/// </summary>
public interface IAiHardwareEligibilityService
{
    /// <summary>
    /// Checks the profile against the target and the hardware evidence only.
    /// </summary>
    AiHardwareEligibilityResult Evaluate(
        AiExecutionProfile profile,
        AiExecutionTarget target,
        AiHardwareEligibilityInput hardware);
}
