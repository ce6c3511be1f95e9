/*
 * Checks that the preferences repository keeps a single row that round-trips edited values, and
 * that Save normalizes some values before storing them. Both tests run against a fresh
 * TeachingDatabase.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class AppPreferencesRepositoryTests
{
    [Fact]
    public void Preferences_AreSavedAndReadBack()
    {
        using var db = new TeachingDatabase();
        var repository = new AppPreferencesRepository(db.Connections);
        var preferences = repository.Get();
        preferences.PreferredName = "Ms Berg";
        preferences.PreferredTheme = "Dark";
        preferences.PreferredSchoolYear = "2025/26";
        preferences.DefaultLessonLengthMinutes = 60;
        preferences.ReopenLastWorkspace = false;

        repository.Save(preferences);

        var stored = repository.Get();
        Assert.Equal(("Ms Berg", "Dark", "2025/26", 60, false), (stored.PreferredName, stored.PreferredTheme, stored.PreferredSchoolYear, stored.DefaultLessonLengthMinutes, stored.ReopenLastWorkspace));
        // Get followed by Save must update the one preferences row rather than add a second.
        Assert.Equal(1, db.Count("app_preferences"));
    }

    [Fact]
    public void Save_ClampsWordExportValuesAndDropsMachineAiSettings()
    {
        using var db = new TeachingDatabase();
        var repository = new AppPreferencesRepository(db.Connections);
        var preferences = new AppPreferences { WordExportBodyFontSize = 40, WordExportFormattingPreset = "modern (segoe ui)", PreferredLessonPlanDetailLevel = "Detailed Lesson Plan", AiModelName = "llama" };

        repository.Save(preferences);

        var stored = repository.Get();
        // Save clamps font size 40 down to 18 and rewrites the lower-case preset name in its
        // stored casing. It shortens the detail level to Detailed and stores the model name as
        // empty.
        Assert.Equal((18d, "Modern (Segoe UI)", "Detailed", ""), (stored.WordExportBodyFontSize, stored.WordExportFormattingPreset, stored.PreferredLessonPlanDetailLevel, stored.AiModelName));
    }
}
