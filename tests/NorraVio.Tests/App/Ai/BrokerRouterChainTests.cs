/*
 * Exercises the text AI path end to end. Each test instance gets an isolated data root, a freshly
 * reserved loopback port, and one shared set of objects: a configuration, a logging service and a
 * llama.cpp runtime service. Every test builds its own workload orchestrator and capability broker
 * over that shared set. Two tests first call VerifyStandInTextSetupAsync, so the configuration
 * names a verified text provider before the broker is asked to run. The tests learn what the
 * broker did from three things: whether its delegate ran, which workload kind was active while it
 * ran, and what it returned.
 */
using NorraVio.Application.Ai;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Capabilities;
using NorraVio.WinUI.Services.Ai.Runtime;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// Manual text AI setup, then a generation: TextAiSetupService verifies the stand-in llama-server and a model and
/// makes them the machine's text AI; a generation then goes through the capability broker, the
/// provider router and the controlled llama.cpp provider, which starts the server on the port
/// from the settings.
/// </summary>
public sealed class BrokerRouterChainTests : IDisposable
{
    /// <summary>
    /// A GUID makes the folder unique per instance, so repeated or parallel runs never write model
    /// files into the same place; Dispose deletes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "NorraVio-ai-chain-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every service here receives this one wrapper, so whatever the setup service writes to the
    /// configuration is what the runtime, router and broker read afterwards.
    /// </summary>
    private readonly TestMachineAiConfiguration _configuration;
    private readonly AiRuntimeLoggingService _logging;
    /// <summary>
    /// Shared by all orchestrators and the controlled provider; Dispose stops it, so a server
    /// started in a test does not outlive the test.
    /// </summary>
    private readonly LlamaCppRuntimeService _runtime;
    private readonly HttpClient _http = new();

    public BrokerRouterChainTests()
    {
        TestMachineAiConfiguration.IsolateDataRoot();
        var configuration = new MachineAiConfiguration();
        // Reserving a real free port lets the chain test check later that both the provider's base
        // URL and the runtime status use exactly this port.
        configuration.LlamaCppSettings.Port = LlamaServerStandInProcess.ReserveLoopbackPort();
        configuration.LlamaCppSettings.DefaultContextSize = 2048;
        _configuration = new TestMachineAiConfiguration(configuration);
        _logging = new AiRuntimeLoggingService(_configuration);
        _runtime = new LlamaCppRuntimeService(_configuration, _logging);
    }

    [Fact]
    public async Task VerifiedSetupAnswersThroughBrokerRouterAndControlledProvider()
    {
        // The next two asserts confirm that the setup selected the controlled provider and left
        // current evidence on the llama.cpp settings.
        await VerifyStandInTextSetupAsync();
        Assert.Equal("ControlledLlamaCppServer", _configuration.Current.SelectedProvider);
        Assert.True(TextAiSetupService.HasCurrentEvidence(_configuration.Current.LlamaCppSettings));

        // The controlled provider and the orchestrator receive this same ModelRuntimeService. The
        // provider also receives the orchestrator, so any lease it asks for is taken on the
        // broker's orchestrator.
        var modelRuntime = new ModelRuntimeService(_configuration, _runtime, _logging, new AiRuntimeStatusService());
        var orchestrator = new EldeNorWorkloadOrchestrator(_configuration, modelRuntime, new EldeNorWorkloadStatusService());
        var router = new AiProviderRouter(
            new LMStudioProvider(_http, _logging),
            new ControlledLlamaCppProvider(_configuration, modelRuntime, _runtime, _logging, new AiRuntimeStatusService(), orchestrator),
            new AiProcessingPolicyService(),
            _configuration,
            _logging);
        var broker = NewBroker(orchestrator);
        var prompt = new PromptPackage { SystemPrompt = "You write teaching material.", UserPrompt = "Write one sentence about the Danube river." };
        // options is mutable: the provider path fills in BaseUrl, which is read back after the
        // call.
        var options = new AiProviderOptions { MaxTokens = 64, Timeout = TimeSpan.FromSeconds(30), WorkloadLeaseOwnedByCapabilityBroker = true };

        // The router is reached only through the broker's delegate, so it runs only if the broker
        // lets the operation run.
        var execution = await broker.ExecuteAsync(EldeNorCapability.TextGeneration, new EldeNorCapabilityRequestContext
        {
            Purpose = "Chain test",
            ExecuteOperationAsync = async token => await router.GenerateAsync(prompt, options, token)
        });

        Assert.True(execution.Success, execution.Code + ": " + execution.Message);
        // The broker hands back the delegate's result as an untyped Payload, so it is cast back to
        // the router's AiTaskResult.
        var result = Assert.IsType<AiTaskResult>(execution.Payload);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("Danube", result.OutputText);
        Assert.Equal($"http://127.0.0.1:{_configuration.Current.LlamaCppSettings.Port}/v1", options.BaseUrl);
        Assert.Equal(_configuration.Current.LlamaCppSettings.Port, (await _runtime.GetStatusAsync()).Port);
    }

    [Fact]
    public async Task BrokerRefusesAWorkloadThatAllowsAnExternalProvider()
    {
        // No text setup is done here; the refusal is expected as PolicyBlocked, caused by
        // AllowExternalProvider.
        var broker = NewBroker(NewOrchestrator());
        // Only the delegate sets this, so false afterwards proves the broker refused before
        // running the operation.
        var executed = false;

        var execution = await broker.ExecuteAsync(EldeNorCapability.TextGeneration, new EldeNorCapabilityRequestContext
        {
            Purpose = "Chain test",
            AllowExternalProvider = true,
            ExecuteOperationAsync = _ => { executed = true; return Task.FromResult(new object()); }
        });

        Assert.False(execution.Success);
        Assert.Equal(EldeNorCapabilityFailureKind.PolicyBlocked, execution.FailureKind);
        Assert.False(executed);
    }

    [Fact]
    public async Task TextRewritingRunsAsTextGenerationOnAVerifiedTextModelWithoutVision()
    {
        await VerifyStandInTextSetupAsync();
        var orchestrator = NewOrchestrator();
        var broker = NewBroker(orchestrator);
        var runningKind = EldeNorWorkloadKind.None;

        // TextRewriting is requested, yet the lease seen inside the delegate must be of kind
        // TextGeneration.
        var execution = await broker.ExecuteAsync(EldeNorCapability.TextRewriting, new EldeNorCapabilityRequestContext
        {
            Purpose = "Chain test",
            ExecuteOperationAsync = _ => { runningKind = orchestrator.ActiveWorkloadKind; return Task.FromResult(new object()); }
        });

        Assert.True(execution.Success, execution.Code + ": " + execution.Message);
        Assert.Equal(EldeNorWorkloadKind.TextGeneration, runningKind);
    }

    [Fact]
    public async Task LeaseOfTheSameKindInsideABrokerWorkloadDoesNotWaitForTheBrokersLease()
    {
        var orchestrator = NewOrchestrator();
        var broker = NewBroker(orchestrator);
        // If the nested same-kind lease below waited for the broker's own lease, the two would
        // wait on each other; the ten-second token ends that wait instead of letting the test
        // hang.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var execution = await broker.ExecuteAsync(EldeNorCapability.TextGeneration, new EldeNorCapabilityRequestContext
        {
            Purpose = "Chain test",
            ExecuteOperationAsync = async token =>
            {
                // Asks for a TextGeneration lease while the broker's TextGeneration lease is still
                // held; using releases it before the delegate returns and the broker releases its
                // own.
                using var nested = await orchestrator.BeginWorkloadAsync(EldeNorWorkloadKind.TextGeneration, "Provider text generation", token);
                return new object();
            }
        }, timeout.Token);

        Assert.True(execution.Success, execution.Code + ": " + execution.Message);
    }

    /// <summary>The stand-in llama-server and a model become the machine's verified text AI.</summary>
    private async Task VerifyStandInTextSetupAsync()
    {
        var setup = new TextAiSetupService(_configuration, new LlamaRuntimeProbeService(), new LMStudioProvider(_http, _logging));
        // Manual mode with one assignment: the Standard slot points at a model file created in the
        // per-test folder.
        var verified = await setup.VerifyAndUseLocalAsync(
            LlamaServerStandInProcess.ExecutablePath,
            [new TextAiModelAssignment("Standard", LlamaServerStandInProcess.CreateModelFile(_folder))],
            MachineAiRuntimeMode.Manual);
        Assert.True(verified.Success, verified.Message);
    }

    /// <summary>
    /// Each call builds a new ModelRuntimeService, but over the shared runtime, so every
    /// orchestrator drives the same server process.
    /// </summary>
    private EldeNorWorkloadOrchestrator NewOrchestrator() =>
        new(_configuration, new ModelRuntimeService(_configuration, _runtime, _logging, new AiRuntimeStatusService()), new EldeNorWorkloadStatusService());

    /// <summary>
    /// Readiness is derived from the shared configuration through AiProviderCapabilityService, and
    /// the broker leases work through the orchestrator passed in, which the test can also inspect.
    /// </summary>
    private EldeNorCapabilityBroker NewBroker(EldeNorWorkloadOrchestrator orchestrator) => new(
        new EldeNorCapabilityReadinessService(new AiProviderCapabilityService(_configuration, new AiProcessingPolicyService()), null!, null!, _configuration),
        orchestrator);

    public void Dispose()
    {
        // Blocks on the async stop because Dispose is synchronous; stopping comes before disposing
        // the runtime.
        _runtime.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _runtime.Dispose();
        _http.Dispose();
        // Only IOException is ignored, such as a file still held open; any other failure
        // propagates.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
