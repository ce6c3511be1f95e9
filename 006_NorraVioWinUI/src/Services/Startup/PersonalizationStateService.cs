/*
 * Classifies how far a teaching-data profile's personalization has got by opening its database
 * read-only and counting rows. A null or non-Available profile, an empty user_profiles table, or
 * any failure yields Missing. Profiles without classrooms yield NeedsClassroom, and profiles with
 * at least one classroom yield Complete.
 */
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Reads only non-student profile and classroom counts. It deliberately does
/// not reconstruct a profile: a missing profile row remains missing.
/// </summary>
public sealed class PersonalizationStateService : IPersonalizationStateService
{
    public PersonalizationState GetState(DataProfileDescriptor? profile)
    {
        if (profile is null || profile.AvailabilityState != DataProfileAvailabilityState.Available)
        {
            return PersonalizationState.Missing;
        }

        try
        {
            // With pooling disabled, disposing the connection really closes the file instead of
            // leaving a handle in a pool.
            using var connection = TeachingDatabaseConnectionPolicy.Create(
                profile.DatabasePath, mode: SqliteOpenMode.ReadOnly, pooling: false);
            connection.Open();

            using var profileCount = connection.CreateCommand();
            profileCount.CommandText = "SELECT COUNT(*) FROM user_profiles;";
            var profiles = Convert.ToInt32(profileCount.ExecuteScalar());
            // Classrooms are counted only after at least one profile row exists.
            if (profiles == 0)
            {
                return PersonalizationState.Missing;
            }

            using var classroomCount = connection.CreateCommand();
            classroomCount.CommandText = "SELECT COUNT(*) FROM classrooms;";
            var classrooms = Convert.ToInt32(classroomCount.ExecuteScalar());
            return classrooms > 0
                ? PersonalizationState.Complete
                : PersonalizationState.NeedsClassroom;
        }
        catch
        {
            // Any failure, such as a missing table or a locked or unreadable file, is reported as
            // Missing rather than thrown.
            return PersonalizationState.Missing;
        }
    }
}
