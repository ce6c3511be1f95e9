/*
 * Reads the year plans linked to one classroom from SQLite, newest first, and maps each row inline
 * into a YearPlan. Archived plans are filtered by their status text, not by a flag column.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class YearPlanRepository : RepositoryBase
{
    public YearPlanRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// When includeArchived is false, rows with the status 'Archived' are dropped. A NULL status
    /// makes the comparison NULL, so such rows are dropped too, even though the mapping below would
    /// read them as Draft.
    /// </summary>
    public List<YearPlan> GetByClassroom(string classroomId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT * FROM year_plans WHERE classroom_id = $classroom_id ORDER BY created_at DESC;"
            : "SELECT * FROM year_plans WHERE classroom_id = $classroom_id AND status != 'Archived' ORDER BY created_at DESC;";
        AddParameter(command, "$classroom_id", classroomId);
        using var reader = command.ExecuteReader();
        var result = new List<YearPlan>();
        while (reader.Read())
        {
            // Every column is read without a HasColumn check, so each must exist in the result.
            // Status falls back to PlanStatus.Draft, and a null timestamp becomes DateTime.UtcNow.
            result.Add(new YearPlan
            {
                Id = reader.GetString(reader.GetOrdinal("id")), ClassroomId = reader.GetString(reader.GetOrdinal("classroom_id")), Title = reader.GetString(reader.GetOrdinal("title")),
                SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]), TermLabel = DbValueConverters.StringFromDb(reader["term_label"]),
                CurriculumProfileId = DbValueConverters.StringFromDb(reader["curriculum_profile_id"]), GoalsText = DbValueConverters.StringFromDb(reader["goals_text"]),
                OverviewText = DbValueConverters.StringFromDb(reader["overview_text"]), ContentJson = DbValueConverters.StringFromDb(reader["content_json"]),
                Status = DbValueConverters.EnumFromDb(reader["status"], PlanStatus.Draft), CreatedByAi = DbValueConverters.BoolFromDb(reader["created_by_ai"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow, UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }
        return result;
    }
}
