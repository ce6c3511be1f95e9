/*
 * Supplies the local runtime machine identity through a single call that takes no arguments.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalRuntimeMachineIdentityService
{
    LocalRuntimeMachineIdentity GetOrCreateIdentity();
}
