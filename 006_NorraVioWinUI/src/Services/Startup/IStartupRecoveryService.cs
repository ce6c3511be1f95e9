/*
 * Declares a synchronous query for the current StartupRecoveryState.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IStartupRecoveryService
{
    StartupRecoveryState GetState();
}
