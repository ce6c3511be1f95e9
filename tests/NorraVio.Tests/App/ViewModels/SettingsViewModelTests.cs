/*
 * Resolves the Settings view model from the app's registrations through AppServices and checks
 * that preferences survive a Restart. It also checks that refreshing the model list writes
 * nothing, the protected-content password lifecycle, and how the vision detail-level presets react
 * to hand edits. Each test loads or resolves through the same AppServices, and Restart is used
 * wherever a value must come back from storage.
 */
using NorraVio.Tests.Support;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The Settings page's view model, resolved from the app's own service registrations on a data
/// root of its own.
/// </summary>
public sealed class SettingsViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own
    /// AppServices, released in Dispose.
    /// </summary>
    private readonly AppServices _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Preferences_AreSavedReloadedAndRestoredToDefaults()
    {
        var settings = _app.Get<SettingsViewModel>();
        await settings.LoadAsync();
        Assert.Equal("Settings loaded.", settings.StatusText);
        settings.PreferredName = "Ms Berg";
        settings.PreferredTheme = "Dark";
        settings.DefaultLessonLengthMinutes = 60;
        settings.ReopenLastWorkspace = false;
        settings.WordExportFormattingPreset = "Modern (Segoe UI)";
        settings.AiTemperature = 0.3;
        settings.AiMaxTokensLesson = 6000;
        settings.AllowOnlyEldeNorEndpoints = false;

        await settings.SaveAsync();

        Assert.Equal("Settings saved.", settings.StatusText);
        // Restarting before resolving again means the reloaded values come from storage, not from
        // the first view model.
        _app.Restart();
        var reloaded = _app.Get<SettingsViewModel>();
        await reloaded.LoadAsync();
        Assert.Equal(("Ms Berg", "Dark", 60, false, "Modern (Segoe UI)"), (reloaded.PreferredName, reloaded.PreferredTheme, reloaded.DefaultLessonLengthMinutes, reloaded.ReopenLastWorkspace, reloaded.WordExportFormattingPreset));
        Assert.Equal((0.3, 6000, false), (reloaded.AiTemperature, reloaded.AiMaxTokensLesson, reloaded.AllowOnlyEldeNorEndpoints));

        // RestoreDefaults resets the view model only. The defaults are an empty name, the System
        // theme and 45 minutes, while the stored preferences keep the saved name until another
        // save.
        reloaded.RestoreDefaults();

        Assert.Equal(("", "System", 45), (reloaded.PreferredName, reloaded.PreferredTheme, reloaded.DefaultLessonLengthMinutes));
        Assert.Equal("Ms Berg", _app.Get<AppPreferencesRepository>().Get().PreferredName);
    }

    [Fact]
    public async Task RefreshingTheModelList_LeavesUnsavedEditsUnsaved()
    {
        var settings = _app.Get<SettingsViewModel>();
        await settings.LoadAsync();
        var stored = _app.Get<AppPreferencesRepository>();
        var temperature = stored.Get().AiTemperature;
        settings.AiTemperature = 0.3;

        // Refreshing the models must not save as a side effect, so the stored temperature stays
        // what it was before 0.3 was entered.
        await settings.RefreshEldeNorModelsAsync();

        Assert.Equal(temperature, stored.Get().AiTemperature);
    }

    [Fact]
    public async Task ProtectedContentPassword_LocksTheSessionAndIsThenNeededToUnlock()
    {
        var settings = _app.Get<SettingsViewModel>();
        var session = _app.Get<IProtectedContentSessionService>();
        var unlock = _app.Get<ProtectedContentUnlockDialogService>();
        // With no password configured, protected content opens without prompting.
        Assert.True(await unlock.EnsureUnlockedAsync(null, "Students"));

        // An empty current password is accepted while none is set, and setting a password locks
        // the session at once.
        Assert.True((await settings.SetProtectedContentPasswordAsync("", "chalk-42")).Success);

        Assert.Equal(ProtectedContentSessionState.Locked, session.CurrentState);
        Assert.False(await unlock.EnsureUnlockedAsync(null, "Students"));
        // A wrong password fails both to unlock and to change the password; the change returns the
        // message checked on the next line.
        Assert.False((await session.UnlockAsync("chalk-41")).Success);
        Assert.Equal("The current password was not correct.", (await settings.SetProtectedContentPasswordAsync("chalk-41", "other")).Message);
        Assert.True((await session.UnlockAsync("chalk-42")).Success);
        Assert.True(await unlock.EnsureUnlockedAsync(null, "Students"));

        // Removing the password with the correct one returns the session to PasswordNotConfigured,
        // not just Unlocked.
        Assert.True((await settings.RemoveProtectedContentPasswordAsync("chalk-42")).Success);
        Assert.Equal(ProtectedContentSessionState.PasswordNotConfigured, session.CurrentState);
    }

    [Fact]
    public async Task VisionDetailLevel_AppliesItsPresetAndAHandEditTurnsItCustom()
    {
        var settings = _app.Get<SettingsViewModel>();
        await settings.LoadAsync();

        // The lower-case name is normalised to FineOcr and applies its preset: 1120 minimum and
        // 2240 maximum image tokens, and a batch size of 4096.
        settings.LlamaCppVisionDetailLevel = "fineocr";
        Assert.Equal(("FineOcr", 1120, 2240, 4096), (settings.LlamaCppVisionDetailLevel, settings.LlamaCppVisionImageMinTokens, settings.LlamaCppVisionImageMaxTokens, settings.LlamaCppVisionBatchSize));

        // Editing the maximum by hand switches the level to Custom and keeps the typed 3000.
        settings.LlamaCppVisionImageMaxTokens = 3000;
        Assert.Equal(("Custom", 3000), (settings.LlamaCppVisionDetailLevel, settings.LlamaCppVisionImageMaxTokens));
    }
}
