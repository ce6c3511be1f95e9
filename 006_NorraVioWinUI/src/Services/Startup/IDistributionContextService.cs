/*
 * Declares a service whose Detect method reports the current DistributionState.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IDistributionContextService
{
    DistributionState Detect();
}
