/*
 * Archives one classroom's school year through SchoolYearArchiveService over a teaching database
 * registered as the default profile. It checks that a backup file is written and recorded with its
 * type, school-year label and classroom id, and that the classroom ends up archived.
 */
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

public sealed class SchoolYearArchiveServiceTests
{
    [Fact]
    public void Archive_CreatesAValidatedBackup_ThenArchivesTheClassroom()
    {
        using var db = new TeachingDatabase();
        var folder = Path.GetDirectoryName(db.DatabasePath)!;
        var store = new ApplicationBootstrapStore(Path.Combine(folder, "application_state.sqlite"));
        store.Initialize();
        // The backup repository is set before archiving, so the backup file lands in a known
        // folder next to the database.
        store.SaveBackupSettings(store.GetBackupSettings() with { LocalBackupRepositoryPath = Path.Combine(folder, "Backups") });
        var profiles = new TeachingDataProfileService(store);
        profiles.RegisterExisting(db.DatabasePath);
        var classrooms = new ClassroomRepository(db.Connections);
        var classroom = classrooms.GetById(db.AddClassroom())!;
        // The label is set only on this in-memory object, and the recorded backup must carry it.
        classroom.SchoolYear = "2025/26";

        var result = new SchoolYearArchiveService(profiles, new TeachingDatabaseBackupService(store), store, classrooms)
            .ArchiveSchoolYear(classroom);

        Assert.True(result.Success && result.BackupCreated && result.ClassroomArchived);
        Assert.True(File.Exists(result.BackupPath));
        Assert.True(classrooms.GetById(classroom.Id)!.IsArchived);
        var backup = Assert.Single(store.GetTeachingDatabaseBackups(profiles.GetDefaultProfile().LogicalDatabaseId));
        Assert.Equal((TeachingDatabaseBackupType.SchoolYearArchive, "2025/26", classroom.Id), (backup.Type, backup.SchoolYearLabel, backup.TriggerClassroomId));
    }
}
