using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.Tests.Support;

/// <summary>
/// The app's services as App builds them: the bootstrap store, ApplicationStartupHost.Prepare and
/// WinUIServiceRegistry.AddSoldeRenServices on a data root of its own in the temp folder, with the
/// machine AI configuration initialized as at launch. DPAPI exists only on Windows, so the student
/// vault gets a pass-through protector. With <c>withLlamaServer</c> the machine configuration
/// selects the controlled llama.cpp runtime and points it at the llama-server stand-in on a free
/// loopback port; the app starts it on first use. With <c>withWhisperCli</c> the speech settings
/// name the whisper-cli stand-in and an empty model file, which it only checks for.
/// </summary>
internal sealed class AppServices : IDisposable
{
    private const string DataRootSwitch = "NorraVio.IsolatedTestDataRoot";
    private readonly Action<IServiceCollection>? _configure;

    public AppServices(bool withLlamaServer = false, Action<IServiceCollection>? configure = null, bool withWhisperCli = false)
    {
        _configure = configure;
        Root = Path.Combine(Path.GetTempPath(), "norravio-app-" + Guid.NewGuid().ToString("N"));
        AppContext.SetData(DataRootSwitch, Root);
        Provider = Build();
        if (withLlamaServer)
        {
            var configuration = Get<IMachineAiConfigurationService>();
            var current = configuration.Current;
            current.SelectedProvider = "ControlledLlamaCppServer";
            current.LlamaCppSettings.Enabled = true;
            current.LlamaCppSettings.ExecutablePath = LlamaServerStandInProcess.ExecutablePath;
            current.LlamaCppSettings.DefaultModelPath = LlamaServerStandInProcess.CreateModelFile(Path.Combine(Root, "Models"));
            current.LlamaCppSettings.Port = LlamaServerStandInProcess.ReserveLoopbackPort();
            var saved = configuration.UpdateAsync(current).GetAwaiter().GetResult();
            if (!saved.Success) throw new InvalidOperationException(saved.Message);
        }

        if (withWhisperCli)
        {
            var configuration = Get<IMachineAiConfigurationService>();
            var current = configuration.Current;
            current.LlamaCppSettings.WhisperExecutablePath = StandInExecutable.Find("WhisperCliStandIn");
            current.LlamaCppSettings.WhisperModelPath = LlamaServerStandInProcess.CreateModelFile(Path.Combine(Root, "Models", "Speech"), "ggml-base.bin");
            var saved = configuration.UpdateAsync(current).GetAwaiter().GetResult();
            if (!saved.Success) throw new InvalidOperationException(saved.Message);
        }
    }

    public string Root { get; }

    public string DatabasePath { get; private set; } = string.Empty;

    public ServiceProvider Provider { get; private set; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Builds the services again on the same data root, as a restart of the app does.</summary>
    public void Restart()
    {
        ShutDown();
        Provider = Build();
    }

    public void Dispose()
    {
        ShutDown();
        AppContext.SetData(DataRootSwitch, null);
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private ServiceProvider Build()
    {
        var store = new ApplicationBootstrapStore(Path.Combine(Root, "Application", "application_state.sqlite"));
        var bootstrap = store.Initialize();
        if (bootstrap.State != BootstrapState.Ready) throw new InvalidOperationException("Bootstrap store: " + bootstrap.State);
        var preparation = ApplicationStartupHost.Prepare(
            store, Root, DistributionState.DirectInstaller, "Stable", "1.0.0",
            Path.Combine(Root, "TeachingData", "solderenassistant.db"));
        if (!preparation.DatabaseUsable) throw new InvalidOperationException("The teaching database is not usable.");
        DatabasePath = preparation.TeachingDatabasePath;
        var services = new ServiceCollection();
        services.AddSoldeRenServices(DatabasePath, store, preparation.StartupEvidence);
        services.AddSingleton<IStudentDataProtector, PassThroughStudentDataProtector>();
        _configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        var initialization = provider.GetRequiredService<IMachineAiConfigurationService>().InitializeAsync().GetAwaiter().GetResult();
        if (!initialization.Success) throw new InvalidOperationException(initialization.Code + ": " + initialization.Message);
        return provider;
    }

    private void ShutDown()
    {
        Provider?.GetService<ILlamaCppRuntimeService>()?.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        Provider?.Dispose();
        SqliteConnection.ClearAllPools();
    }
}
