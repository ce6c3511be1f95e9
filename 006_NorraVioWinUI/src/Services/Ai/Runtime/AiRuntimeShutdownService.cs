/*
 * On application shutdown, reads the runtime projection of the machine configuration, or default
 * preferences if the configuration is not initialized, and picks a teardown by processing mode.
 * For the controlled llama.cpp server mode it stops the model runtime service. For the local HTTP
 * API mode it unloads the LM Studio model through the provider. Any other mode does nothing.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRuntimeShutdownService(
    IMachineAiConfigurationService machineConfiguration,
    IModelRuntimeService modelRuntimeService,
    LMStudioProvider lmStudioProvider,
    AiProviderOptionsFactory optionsFactory,
    IRuntimeLoggingService loggingService)
{
    private readonly IMachineAiConfigurationService _machineConfiguration = machineConfiguration;
    private readonly IModelRuntimeService _modelRuntimeService = modelRuntimeService;
    private readonly LMStudioProvider _lmStudioProvider = lmStudioProvider;
    private readonly AiProviderOptionsFactory _optionsFactory = optionsFactory;
    private readonly IRuntimeLoggingService _loggingService = loggingService;

    public async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        var runtimeProjection = _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.CreateRuntimeProjection()
            : new AppPreferences();
        var mode = runtimeProjection.AiProcessingMode;
        // The comparison ignores case. Returning inside this branch keeps the LM Studio unload
        // from also running.
        if (string.Equals(mode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
        {
            // The event is logged before stopping, so it is recorded even if StopAsync throws;
            // exceptions are not caught here and reach the caller.
            await _loggingService.LogRuntimeEventAsync("Application shutdown: stopping managed llama-server and unloading model.", cancellationToken);
            await _modelRuntimeService.StopAsync(cancellationToken);
            return;
        }

        if (string.Equals(mode, "LocalHttpApi", StringComparison.OrdinalIgnoreCase))
        {
            // Options come from the factory's default local options, not from the current
            // projection.
            var options = _optionsFactory.CreateDefaultLocalOptions();
            await _loggingService.LogRuntimeEventAsync("Application shutdown: unloading LM Studio model; LM Studio server remains active.", cancellationToken);
            await _lmStudioProvider.UnloadModelAsync(options, cancellationToken);
        }
    }
}
