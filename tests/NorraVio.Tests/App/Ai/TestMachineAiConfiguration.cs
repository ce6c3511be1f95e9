using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// Holds one machine AI configuration in memory in place of the machine-local store, which needs
/// the Windows machine identity.
/// </summary>
internal sealed class TestMachineAiConfiguration(MachineAiConfiguration configuration) : IMachineAiConfigurationService
{
    private MachineAiConfiguration _configuration = configuration.Normalize();

    public bool IsInitialized => true;

    public MachineAiConfiguration Current => _configuration;

    public string InitializationCode => "MachineConfiguration.Ready";

    public Task<MachineAiConfigurationInitializationResult> InitializeAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new MachineAiConfigurationInitializationResult(true, _configuration, InitializationCode, "ready", false));

    public Task<MachineAiConfigurationSaveResult> UpdateAsync(MachineAiConfiguration configuration, CancellationToken cancellationToken = default)
    {
        _configuration = configuration;
        return Task.FromResult(new MachineAiConfigurationSaveResult(true, "MachineConfiguration.Saved", "saved"));
    }

    /// <summary>
    /// Sends the app's data root (logs, diagnostics) to a folder of its own under the temp folder.
    /// </summary>
    public static void IsolateDataRoot()
    {
        if (AppContext.GetData("NorraVio.IsolatedTestDataRoot") is null)
        {
            AppContext.SetData("NorraVio.IsolatedTestDataRoot", Path.Combine(Path.GetTempPath(), "NorraVio-tests-" + Environment.ProcessId));
        }
    }
}
