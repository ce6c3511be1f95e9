/*
 * Each test builds a fresh service provider from the app's registrations over a temporary teaching
 * database, with test objects for the machine AI configuration and the student data protector. The
 * tests resolve AiProviderOptionsFactory and AiTaskService from it. A run with the factory's
 * options must succeed against the reserved port. The same run with the base URL moved off the
 * machine must come back as a blocked result, not an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Tests.App.Data;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// AiTaskService.RunAsync as the app's service registry joins it: the capability broker, the
/// provider router and the controlled llama.cpp provider, which starts the llama-server
/// stand-in on the free loopback port of the machine settings.
/// </summary>
public sealed class AiTaskServiceChainTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) keeps the folder unique for each test
    /// instance, because xUnit creates a new instance for every test; the model file is created
    /// inside it and the whole folder is removed in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "NorraVio-ai-task-" + Guid.NewGuid().ToString("N"));
    private readonly TeachingDatabase _database = new();
    private readonly TestMachineAiConfiguration _configuration;
    private readonly ServiceProvider _services;

    public AiTaskServiceChainTests()
    {
        TestMachineAiConfiguration.IsolateDataRoot();
        _configuration = new TestMachineAiConfiguration(new MachineAiConfiguration
        {
            SelectedProvider = "ControlledLlamaCppServer",
            LlamaCppSettings = new NorraVio.Models.LlamaCppSettings
            {
                Enabled = true,
                ExecutablePath = LlamaServerStandInProcess.ExecutablePath,
                DefaultModelPath = LlamaServerStandInProcess.CreateModelFile(_folder),
                Port = LlamaServerStandInProcess.ReserveLoopbackPort(),
                DefaultContextSize = 4096
            }
        });
        // These singletons are added after the app's registrations, and Microsoft's container
        // resolves the last registration of a type, so they replace any earlier ones.
        var services = new ServiceCollection().AddSoldeRenServices(_database.DatabasePath);
        services.AddSingleton<IMachineAiConfigurationService>(_configuration);
        services.AddSingleton<IStudentDataProtector>(new PassThroughStudentDataProtector());
        _services = services.BuildServiceProvider();
    }

    private static AiTaskRequest CreateTextRequest() => new()
    {
        TaskKind = AiTaskKind.CreateText,
        Subject = "Geography",
        InstructionLanguage = "English",
        UserInstructions = "Write a short reading text about the Danube river."
    };

    [Fact]
    public async Task RunAsyncAnswersThroughBrokerRouterAndControlledProvider()
    {
        var options = _services.GetRequiredService<AiProviderOptionsFactory>().CreateForTask(AiTaskKind.CreateText);

        var result = await _services.GetRequiredService<AiTaskService>().RunAsync(CreateTextRequest(), options);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.StartsWith("# Student Page", result.OutputText);
        // The factory must have filled the base URL with the loopback address and the port
        // reserved in the constructor.
        Assert.Equal($"http://127.0.0.1:{_configuration.Current.LlamaCppSettings.Port}/v1", options.BaseUrl);
    }

    [Fact]
    public async Task RunAsyncRefusesANonLocalEndpoint()
    {
        var options = _services.GetRequiredService<AiProviderOptionsFactory>().CreateForTask(AiTaskKind.CreateText);
        // Names under .invalid never resolve, and the refusal must arrive in the result rather
        // than as a thrown exception.
        options.BaseUrl = "http://ai.example.invalid/v1";

        var result = await _services.GetRequiredService<AiTaskService>().RunAsync(CreateTextRequest(), options);

        Assert.False(result.Success);
        Assert.Equal(AiErrorKind.SafetyBlocked, result.ErrorKind);
        Assert.Contains("not local", result.ErrorMessage);
    }

    public void Dispose()
    {
        // GetService gives null when the type is not registered, and the call is then skipped; the
        // stop is waited on synchronously because Dispose cannot be async, and it runs before the
        // provider is disposed.
        _services.GetService<LlamaCppRuntimeService>()?.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _services.Dispose();
        _database.Dispose();
        // Only IOException is swallowed here, so any other failure while deleting the folder still
        // fails the test.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
