using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Creates a validated SchoolYearArchive backup of the default teaching database first, and marks
/// the classroom archived only once that backup validated.
/// </summary>
public sealed class SchoolYearArchiveService : ISchoolYearArchiveService
{
    private readonly ITeachingDataProfileService _profiles;
    private readonly ITeachingDatabaseBackupService _backups;
    private readonly IApplicationBootstrapStore _store;
    private readonly ClassroomRepository _classroomRepository;

    public SchoolYearArchiveService(
        ITeachingDataProfileService profiles,
        ITeachingDatabaseBackupService backups,
        IApplicationBootstrapStore store,
        ClassroomRepository classroomRepository)
    {
        _profiles = profiles;
        _backups = backups;
        _store = store;
        _classroomRepository = classroomRepository;
    }

    /// <summary>
    /// The steps run in order: backup, validation, then classroom update. Each failure returns
    /// early, so the classroom is archived only after a validated backup.
    /// </summary>
    public SchoolYearArchiveResult ArchiveSchoolYear(Classroom classroom)
    {
        ArgumentNullException.ThrowIfNull(classroom);
        TeachingDatabaseBackupDescriptor backup;
        try
        {
            // The school year label and trigger classroom id are set on a copy of the returned
            // descriptor, and that copy is what gets saved, so the stored record carries both.
            backup = _backups.CreateBackup(_profiles.GetDefaultProfile(), TeachingDatabaseBackupType.SchoolYearArchive) with
            {
                SchoolYearLabel = classroom.SchoolYear,
                TriggerClassroomId = classroom.Id
            };
            _store.SaveTeachingDatabaseBackup(backup);
        }
        catch (Exception)
        {
            // BackupPath is reported as null here even if the copy was already written before
            // saving failed.
            return new SchoolYearArchiveResult(
                false,
                "The school year archive could not be created. The classroom has not been archived.",
                null,
                false,
                false);
        }

        // An unvalidated backup stays recorded and on disk, and its path is returned so the file
        // can be found.
        if (!backup.IsValidated)
        {
            return new SchoolYearArchiveResult(
                false,
                "The school year archive could not be validated. The classroom has not been archived.",
                backup.BackupPath,
                true,
                false);
        }

        try
        {
            classroom.IsArchived = true;
            classroom.UpdatedAt = DateTime.UtcNow;
            _classroomRepository.Update(classroom);
        }
        catch (Exception)
        {
            // Resets the in-memory flag so the caller's classroom object matches the unarchived
            // state; UpdatedAt keeps its new value.
            classroom.IsArchived = false;
            return new SchoolYearArchiveResult(
                false,
                "The school year archive was created, but the classroom could not be archived.",
                backup.BackupPath,
                true,
                false);
        }

        return new SchoolYearArchiveResult(
            true,
            "School year archived. A validated archive of the teaching database was created.",
            backup.BackupPath,
            true,
            true);
    }
}
