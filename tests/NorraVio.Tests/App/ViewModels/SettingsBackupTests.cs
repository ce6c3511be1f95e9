using NorraVio.Repositories;
using NorraVio.Tests.App.Services;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>"Back up now" and "Manage backups" in Settings, on the app's own services.</summary>
public sealed class SettingsBackupTests
{
    [Fact]
    public async Task AfterABackup_SettingsShowItsTime()
    {
        using var app = new AppServices();
        // Rows are added so the backup has content.
        TeachingRows.AddClassroomWithLesson(app);
        var settings = app.Get<SettingsViewModel>();
        await settings.LoadAsync();
        Assert.Equal("No database backups have been created yet.", settings.LastDatabaseBackupText);

        await settings.BackUpNowAsync();

        var backup = Assert.Single(settings.GetBackupInventory());
        var reopened = app.Get<SettingsViewModel>();
        await reopened.LoadAsync();
        // The time is shown in local time with the "g" format (short date and time) of the current
        // culture.
        Assert.Equal(backup.CreatedUtc.ToLocalTime().ToString("g"), reopened.LastDatabaseBackupText);
    }

    /// <summary>The Manage Backups dialog restores through the backup service with the default profile.</summary>
    [Fact]
    public async Task Restore_KeepsASafetyCopyOfTheCurrentDatabase_AndBringsTheRowsBack()
    {
        using var app = new AppServices();
        var (_, lessonId) = TeachingRows.AddClassroomWithLesson(app);
        var settings = app.Get<SettingsViewModel>();
        await settings.BackUpNowAsync();
        var backup = Assert.Single(settings.GetBackupInventory());
        var lessons = app.Get<LessonRepository>();
        // The lesson is deleted after the backup, so only the restore can bring it back.
        lessons.Delete(lessonId);

        app.Get<ITeachingDatabaseBackupService>().Restore(backup, app.Get<ITeachingDataProfileService>().GetDefaultProfile());

        Assert.NotNull(lessons.GetById(lessonId));
        // The restore adds a second backup entry: the database as it was just before restoring.
        var safetyCopy = Assert.Single(settings.GetBackupInventory(), item => item.BackupId != backup.BackupId);
        // The safety copy holds no lessons, since it was taken after the delete.
        Assert.Equal(0L, TestDatabase.Scalar(safetyCopy.BackupPath, "SELECT COUNT(*) FROM teaching_lessons;"));
    }
}
