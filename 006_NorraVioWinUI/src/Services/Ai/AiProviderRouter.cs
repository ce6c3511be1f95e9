/*
 * Routes each AI request to one of two local providers, chosen by the machine-wide configuration
 * rather than by the caller's options. Both public methods follow the same order: check that the
 * machine configuration is initialized, resolve a decision, overwrite the caller's options object
 * with machine settings, log the choice, then delegate to the chosen provider. Generation also
 * runs inside an application-wide generation lifetime scope and writes start and completion
 * diagnostics under a fresh request id.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiProviderRouter : IAiProvider
{
    private readonly LMStudioProvider _lmStudioProvider;
    private readonly ControlledLlamaCppProvider _controlledLlamaCppProvider;
    private readonly AiProcessingPolicyService _policyService;
    /// <summary>
    /// Source of provider choice and connection settings; its IsInitialized flag gates both public
    /// methods.
    /// </summary>
    private readonly IMachineAiConfigurationService _machineConfiguration;
    private readonly IRuntimeLoggingService _runtimeLoggingService;

    public AiProviderRouter(
        LMStudioProvider lmStudioProvider,
        ControlledLlamaCppProvider controlledLlamaCppProvider,
        AiProcessingPolicyService policyService,
        IMachineAiConfigurationService machineConfiguration,
        IRuntimeLoggingService runtimeLoggingService)
    {
        _lmStudioProvider = lmStudioProvider;
        _controlledLlamaCppProvider = controlledLlamaCppProvider;
        _policyService = policyService;
        _machineConfiguration = machineConfiguration;
        _runtimeLoggingService = runtimeLoggingService;
    }

    public string ProviderName => "AI provider router";

    public async Task<AiTaskResult> GenerateAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        // Returns a failure result without touching any provider when the machine configuration is
        // not ready.
        if (!_machineConfiguration.IsInitialized)
        {
            return ConfigurationFailure(options);
        }

        ProviderRouterDecision decision = ResolveProviderDecision(options);
        // Mutates the passed options in place, so after the call the caller sees the
        // machine-selected mode, URL and settings.
        ApplyMachineProviderSelection(options, decision.Configuration, decision.SelectedMode);
        LogSelection(decision);
        // The provider gets the lifetime scope's token rather than the caller's, and the scope is
        // disposed when the method exits, including on exceptions.
        using var request = AiGenerationLifetime.Application.Begin(cancellationToken);
        var requestId = Guid.NewGuid().ToString("N");
        ApplicationLifecycleDiagnostics.Write("provider-registered", requestId: requestId, providerName: decision.SelectedProvider);
        try
        {
            return await SelectProvider(decision).GenerateAsync(promptPackage, options, request.Token);
        }
        finally
        {
            // Runs in finally so a completion record is written for every registered request, even
            // when generation throws or is cancelled.
            ApplicationLifecycleDiagnostics.Write("provider-completed", requestId: requestId);
        }
    }

    public Task<IReadOnlyList<string>> GetAvailableModelsAsync(
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        if (!_machineConfiguration.IsInitialized)
        {
            // An uninitialized configuration yields an empty model list instead of an error.
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }

        ProviderRouterDecision decision = ResolveProviderDecision(options);
        ApplyMachineProviderSelection(options, decision.Configuration, decision.SelectedMode);
        LogSelection(decision);
        // Unlike generation, the caller's token is passed straight through, with no lifetime scope
        // or diagnostics.
        return SelectProvider(decision).GetAvailableModelsAsync(options, cancellationToken);
    }

    private IAiProvider SelectProvider(ProviderRouterDecision decision)
    {
        return decision.UseControlledLlamaCpp ? _controlledLlamaCppProvider : _lmStudioProvider;
    }

    private void LogSelection(ProviderRouterDecision decision)
    {
        // The logging task is discarded, so routing does not wait on the log write.
        _ = _runtimeLoggingService.LogRuntimeEventAsync(
            $"Provider router selection: Authority=MachineStore; SelectedMode={decision.SelectedMode}; OptionMode={decision.OptionMode}; SelectedProvider={decision.SelectedProvider}");
    }

    private ProviderRouterDecision ResolveProviderDecision(AiProviderOptions options)
    {
        // The normalized option mode is kept only for the log line, and the machine mode alone
        // decides the provider. For example, options asking for LM Studio with a machine mode of
        // ControlledLlamaCppServer still route to controlled llama.cpp.
        var optionMode = _policyService.NormalizeMode(options.AiProcessingMode);
        MachineAiConfiguration configuration = _machineConfiguration.Current;
        var machineMode = _policyService.NormalizeMode(configuration.SelectedProvider);
        if (machineMode == "ControlledLlamaCppServer")
        {
            return new ProviderRouterDecision(true, machineMode, optionMode, "Controlled llama.cpp", configuration);
        }

        // Any machine mode other than ControlledLlamaCppServer, including unrecognized ones, falls
        // back to the local HTTP provider.
        return new ProviderRouterDecision(false, machineMode, optionMode, "LM Studio / Local HTTP API", configuration);
    }

    private static void ApplyMachineProviderSelection(
        AiProviderOptions options,
        MachineAiConfiguration configuration,
        string persistedMode)
    {
        options.AiProcessingMode = persistedMode;
        options.AllowOnlyLocalEndpoints = configuration.AllowOnlyLocalEndpoints;
        // The llama.cpp branch sets only the loopback URL from the normalized port and returns,
        // leaving model, temperature, timeout and sampling options as the caller supplied them.
        if (persistedMode == "ControlledLlamaCppServer")
        {
            LlamaCppSettings settings = configuration.LlamaCppSettings.Normalize();
            options.BaseUrl = $"http://127.0.0.1:{settings.Port}/v1";
            return;
        }

        // A blank configured URL falls back to the default local address; otherwise the configured
        // URL is used trimmed.
        options.BaseUrl = FirstNonEmpty(
            configuration.LocalHttpBaseUrl,
            "http://127.0.0.1:1234/v1");
        options.ModelName = configuration.LocalHttpModelName;
        // Out-of-range values are forced into range: temperature 3.5 becomes 2, a timeout of 0 or
        // less becomes 120 seconds, a context window of 0 becomes 8192, and GPU offload layers or
        // a seed below -1 become -1.
        options.Temperature = Clamp(configuration.Temperature, 0, 2);
        options.Timeout = TimeSpan.FromSeconds(configuration.RequestTimeoutSeconds <= 0 ? 120 : configuration.RequestTimeoutSeconds);
        options.LocalHttpContextWindow = configuration.LocalHttpContextWindow <= 0
            ? 8192
            : configuration.LocalHttpContextWindow;
        options.LocalHttpGpuOffloadLayers = Math.Max(-1, configuration.LocalHttpGpuOffloadLayers);
        options.LocalHttpTopP = Clamp(configuration.LocalHttpTopP, 0, 1);
        options.LocalHttpRepeatPenalty = Clamp(configuration.LocalHttpRepeatPenalty, 0, 2);
        options.LocalHttpSeed = Math.Max(-1, configuration.LocalHttpSeed);
        options.SupportsImageUnderstanding = configuration.LocalHttpSupportsImageUnderstanding;
        options.ImageUnderstandingCapabilitySource = configuration.LocalHttpSupportsImageUnderstanding
            ? "Settings: Local HTTP provider/model supports image understanding"
            : "Settings: Local HTTP image understanding disabled";
    }

    private static double Clamp(double value, double min, double max)
    {
        // NaN is handled first because Math.Max and Math.Min pass NaN through; it maps to the
        // lower bound, so a NaN temperature becomes 0.
        if (double.IsNaN(value))
        {
            return min;
        }

        return Math.Min(max, Math.Max(min, value));
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        // Returns empty when every value is null or whitespace; the router always passes a
        // non-blank last value, so it never gets this result.
        return string.Empty;
    }

    private AiTaskResult ConfigurationFailure(AiProviderOptions options)
    {
        // The timeout is truncated to whole seconds, and the debug details carry the
        // configuration's initialization code while recording that no provider ran.
        return new AiTaskResult
        {
            Success = false,
            ErrorKind = AiErrorKind.ProviderNotConfigured,
            ErrorMessage = "EldeNor configuration is not ready. Open Settings to repair the machine-local configuration.",
            ProviderName = ProviderName,
            ModelName = string.Empty,
            TimeoutSeconds = (int)options.Timeout.TotalSeconds,
            ProviderDebugDetails = "MachineConfigurationCode=" + _machineConfiguration.InitializationCode + "; providerInvoked=false; contentLogged=false"
        };
    }

    /// <summary>
    /// Carries the routing outcome: the flag picks the provider, the two modes and display name
    /// feed the log line, and the configuration snapshot read during resolution is reused when
    /// applying options.
    /// </summary>
    private sealed record ProviderRouterDecision(
        bool UseControlledLlamaCpp,
        string SelectedMode,
        string OptionMode,
        string SelectedProvider,
        MachineAiConfiguration Configuration);
}
