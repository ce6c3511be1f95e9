using NorraVio.Models;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The llama-server stand-in started the way the app starts llama-server: its executable path
/// and a free loopback port in the machine settings, launched by LlamaCppRuntimeService.
/// </summary>
public sealed class LlamaServerRuntimeTests : IDisposable
{
    /// <summary>
    /// The folder is unique for each test instance; both model files are created in it, and it is
    /// deleted in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "NorraVio-ai-runtime-" + Guid.NewGuid().ToString("N"));
    private readonly TestMachineAiConfiguration _configuration;
    private readonly AiRuntimeLoggingService _logging;
    private readonly LlamaCppRuntimeService _runtime;

    public LlamaServerRuntimeTests()
    {
        TestMachineAiConfiguration.IsolateDataRoot();
        // There are two model files, one for the default tier and one for the light tier, both
        // with a 2048 context, so switching tiers changes only the model path the server is
        // started with.
        _configuration = new TestMachineAiConfiguration(new MachineAiConfiguration
        {
            SelectedProvider = "ControlledLlamaCppServer",
            LlamaCppSettings = new LlamaCppSettings
            {
                Enabled = true,
                ExecutablePath = LlamaServerStandInProcess.ExecutablePath,
                DefaultModelPath = LlamaServerStandInProcess.CreateModelFile(_folder),
                LightModelPath = LlamaServerStandInProcess.CreateModelFile(_folder, "light-model.gguf"),
                LightContextSize = 2048,
                Port = LlamaServerStandInProcess.ReserveLoopbackPort(),
                DefaultContextSize = 2048
            }
        });
        _logging = new AiRuntimeLoggingService(_configuration);
        // This one runtime is passed to every ModelRuntimeService and provider built below, so
        // they all act on the same server process.
        _runtime = new LlamaCppRuntimeService(_configuration, _logging);
    }

    [Fact]
    public async Task StartedServerIsHealthyAndBothProvidersParseItsCompletion()
    {
        var settings = _configuration.Current.LlamaCppSettings;
        var start = await _runtime.StartAsync(new LlamaCppModelProfile { ModelPath = settings.DefaultModelPath, ContextSize = 2048 }, CancellationToken.None);

        Assert.Equal(LlamaCppRuntimeState.Ready, start.State);
        Assert.True(await _runtime.IsHealthyAsync(CancellationToken.None));
        var status = await _runtime.GetStatusAsync();
        Assert.True(status.IsOwnedProcess);
        Assert.Equal(settings.Port, status.Port);

        var prompt = new PromptPackage { SystemPrompt = "You write teaching material.", UserPrompt = "Name three rivers that cross Europe." };
        var modelRuntime = new ModelRuntimeService(_configuration, _runtime, _logging, new AiRuntimeStatusService());
        var controlled = new ControlledLlamaCppProvider(_configuration, modelRuntime, _runtime, _logging, new AiRuntimeStatusService(),
            new EldeNorWorkloadOrchestrator(_configuration, modelRuntime, new EldeNorWorkloadStatusService()));
        var controlledResult = await controlled.GenerateAsync(prompt, new AiProviderOptions { MaxTokens = 64, Timeout = TimeSpan.FromSeconds(30) });

        Assert.True(controlledResult.Success, controlledResult.ErrorMessage);
        Assert.Contains("rivers", controlledResult.OutputText, StringComparison.OrdinalIgnoreCase);
        // The process id after generation equals the one from StartAsync, so the provider used the
        // server already running instead of restarting it.
        Assert.Equal(start.ProcessId, (await _runtime.GetStatusAsync()).ProcessId);

        using var http = new HttpClient();
        var endpoint = new LMStudioProvider(http, _logging);
        var endpointResult = await endpoint.GenerateAsync(prompt, new AiProviderOptions { BaseUrl = $"http://127.0.0.1:{settings.Port}/v1", MaxTokens = 64 });

        Assert.True(endpointResult.Success, endpointResult.ErrorMessage);
        Assert.Contains("rivers", endpointResult.OutputText, StringComparison.OrdinalIgnoreCase);
        var (connected, models) = await endpoint.GetAvailableModelsStatusAsync(new AiProviderOptions { BaseUrl = $"http://127.0.0.1:{settings.Port}/v1" });
        Assert.True(connected);
        Assert.NotEmpty(models);
    }

    [Fact]
    public async Task StopEndsTheOwnedServerAndAMissingModelIsNotStarted()
    {
        var settings = _configuration.Current.LlamaCppSettings;
        await _runtime.StartAsync(new LlamaCppModelProfile { ModelPath = settings.DefaultModelPath, ContextSize = 2048 }, CancellationToken.None);
        await _runtime.StopAsync(CancellationToken.None);

        Assert.False(await _runtime.IsHealthyAsync(CancellationToken.None));
        Assert.False((await _runtime.GetStatusAsync()).IsOwnedProcess);

        // A model path that does not exist gives ModelMissing with nothing started, rather than an
        // exception.
        var missing = await _runtime.StartAsync(new LlamaCppModelProfile { ModelPath = Path.Combine(_folder, "absent.gguf") }, CancellationToken.None);
        Assert.Equal(LlamaCppRuntimeState.ModelMissing, missing.State);
        Assert.False(missing.Started);
    }

    [Fact]
    public async Task AnotherTierRequested_ReloadsTheServerWithThatTiersModel()
    {
        var settings = _configuration.Current.LlamaCppSettings;
        var modelRuntime = new ModelRuntimeService(_configuration, _runtime, _logging, new AiRuntimeStatusService());
        // The light tier is loaded first, so the following default request has to swap the model;
        // the runtime status then shows the server running the default model file.
        var light = await modelRuntime.EnsureModelAsync(new ModelRequirement { ModelTier = ModelTier.Light, ResolvedModelTier = ModelTier.Light }, CancellationToken.None);
        Assert.True(light.Ready, light.Message);

        var standard = await modelRuntime.EnsureModelAsync(new ModelRequirement { ModelTier = ModelTier.Default, ResolvedModelTier = ModelTier.Default }, CancellationToken.None);

        Assert.True(standard.Ready, standard.Message);
        Assert.Equal(settings.DefaultModelPath, standard.ModelPath);
        Assert.Equal(settings.DefaultModelPath, (await _runtime.GetStatusAsync()).ModelPath);
    }

    [Fact]
    public async Task GenerationCanceledBeforeTheServerIsReady_IsReportedAsAUserStop()
    {
        var modelRuntime = new ModelRuntimeService(_configuration, _runtime, _logging, new AiRuntimeStatusService());
        var controlled = new ControlledLlamaCppProvider(_configuration, modelRuntime, _runtime, _logging, new AiRuntimeStatusService(),
            new EldeNorWorkloadOrchestrator(_configuration, modelRuntime, new EldeNorWorkloadStatusService()));
        using var cancel = new CancellationTokenSource();
        // The token is canceled before the call, so no server can be ready; the provider must
        // report this in its result as a user stop rather than throw.
        cancel.Cancel();

        var result = await controlled.GenerateAsync(new PromptPackage { UserPrompt = "Name three rivers that cross Europe." },
            new AiProviderOptions { MaxTokens = 64, Timeout = TimeSpan.FromSeconds(30) }, cancel.Token);

        Assert.Equal(AiErrorKind.UserStopped, result.ErrorKind);
        Assert.True(result.IsCanceled);
    }

    [Fact]
    public async Task EndpointProviderRefusesANonLocalEndpointWithoutSendingIt()
    {
        using var http = new HttpClient();
        // AllowOnlyLocalEndpoints is set explicitly here, and the host lies under .invalid, which
        // never resolves.
        var result = await new LMStudioProvider(http, _logging).GenerateAsync(
            new PromptPackage { UserPrompt = "Hello" },
            new AiProviderOptions { BaseUrl = "http://ai-server.invalid:1234/v1", AllowOnlyLocalEndpoints = true });

        Assert.False(result.Success);
        Assert.Equal(AiErrorKind.SafetyBlocked, result.ErrorKind);
    }

    public void Dispose()
    {
        // The stop is waited on synchronously because Dispose is not async, and it runs before the
        // runtime itself is disposed.
        _runtime.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _runtime.Dispose();
        // Only IOException is ignored while deleting the folder; any other error still fails the
        // test.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
