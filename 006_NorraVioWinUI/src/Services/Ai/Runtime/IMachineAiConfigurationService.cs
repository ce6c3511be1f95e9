/*
 * Loads the machine AI configuration through InitializeAsync and saves changes through
 * UpdateAsync. IsInitialized, Current and InitializationCode expose its state.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IMachineAiConfigurationService
{
    bool IsInitialized { get; }

    MachineAiConfiguration Current { get; }

    string InitializationCode { get; }

    Task<MachineAiConfigurationInitializationResult> InitializeAsync(CancellationToken cancellationToken = default);

    Task<MachineAiConfigurationSaveResult> UpdateAsync(
        MachineAiConfiguration configuration,
        CancellationToken cancellationToken = default);
}
