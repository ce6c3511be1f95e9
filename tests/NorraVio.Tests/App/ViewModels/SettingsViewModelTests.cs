using NorraVio.Tests.Support;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The Settings page's view model, resolved from the app's own service registrations; app data goes
/// to a temporary root, the Windows DPAPI protector is swapped for a pass-through one and the
/// institution catalog (an asset not in the repository) for an empty one.
/// </summary>
public sealed class SettingsViewModelTests : IDisposable
{
    private const string DataRootSwitch = "NorraVio.IsolatedTestDataRoot";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "norravio-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsViewModelTests() => AppContext.SetData(DataRootSwitch, _root);

    public void Dispose()
    {
        AppContext.SetData(DataRootSwitch, null);
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>The app initializes the machine AI configuration at startup, before Settings opens.</summary>
    private async Task<ServiceProvider> BuildServicesAsync(TeachingDatabase db)
    {
        Directory.CreateDirectory(_root);
        var provider = new ServiceCollection()
            .AddSoldeRenServices(db.DatabasePath)
            .AddSingleton<IStudentDataProtector, PassThroughStudentDataProtector>()
            .BuildServiceProvider();
        await provider.GetRequiredService<IMachineAiConfigurationService>().InitializeAsync();
        return provider;
    }

    [Fact]
    public async Task Preferences_AreSavedReloadedAndRestoredToDefaults()
    {
        using var db = new TeachingDatabase();
        await using var provider = await BuildServicesAsync(db);
        var settings = provider.GetRequiredService<SettingsViewModel>();
        await settings.LoadAsync();
        Assert.Equal("Settings loaded.", settings.StatusText);
        settings.PreferredName = "Ms Berg";
        settings.PreferredTheme = "Dark";
        settings.DefaultLessonLengthMinutes = 60;

        await settings.SaveAsync();

        Assert.Equal("Settings saved.", settings.StatusText);
        var reloaded = provider.GetRequiredService<SettingsViewModel>();
        await reloaded.LoadAsync();
        Assert.Equal(("Ms Berg", "Dark", 60), (reloaded.PreferredName, reloaded.PreferredTheme, reloaded.DefaultLessonLengthMinutes));

        reloaded.RestoreDefaults();

        Assert.Equal(("", "System", 45), (reloaded.PreferredName, reloaded.PreferredTheme, reloaded.DefaultLessonLengthMinutes));
        Assert.Equal("Ms Berg", new AppPreferencesRepository(db.Connections).Get().PreferredName);
    }

    [Fact]
    public async Task VisionDetailLevel_AppliesItsPresetAndAHandEditTurnsItCustom()
    {
        using var db = new TeachingDatabase();
        await using var provider = await BuildServicesAsync(db);
        var settings = provider.GetRequiredService<SettingsViewModel>();
        await settings.LoadAsync();

        settings.LlamaCppVisionDetailLevel = "fineocr";
        Assert.Equal(("FineOcr", 1120, 2240, 4096), (settings.LlamaCppVisionDetailLevel, settings.LlamaCppVisionImageMinTokens, settings.LlamaCppVisionImageMaxTokens, settings.LlamaCppVisionBatchSize));

        settings.LlamaCppVisionImageMaxTokens = 3000;
        Assert.Equal(("Custom", 3000), (settings.LlamaCppVisionDetailLevel, settings.LlamaCppVisionImageMaxTokens));
    }
}
