/*
 * Reads the lesson plans that belong to one sequence from the lesson_plans SQLite table and maps
 * each row to a LessonPlan, ordered by lesson index with creation time breaking ties.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class LessonPlanRepository : RepositoryBase
{
    public LessonPlanRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Returns an empty list when no row has this sequence id. Rows that share a lesson_index come
    /// out in created_at order, so plans with the same index stay in a stable order.
    /// </summary>
    public List<LessonPlan> GetBySequence(string sequenceId)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM lesson_plans WHERE sequence_id = $sequence_id ORDER BY lesson_index ASC, created_at ASC;";
        AddParameter(command, "$sequence_id", sequenceId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<LessonPlan> lessonPlans = new();
        while (reader.Read())
        {
            // The id, sequence_id, title and lesson_index columns are read with GetString or
            // GetInt32, which throw on a NULL value, so those columns must be filled. Every other
            // column goes through DbValueConverters. CreatedAt and UpdatedAt fall back to
            // DateTime.UtcNow when the converter yields null, so a missing timestamp shows up as
            // the time of reading.
            lessonPlans.Add(new LessonPlan
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                SequenceId = reader.GetString(reader.GetOrdinal("sequence_id")),
                Title = reader.GetString(reader.GetOrdinal("title")),
                LessonIndex = reader.GetInt32(reader.GetOrdinal("lesson_index")),
                LessonDate = DbValueConverters.DateTimeFromDb(reader["lesson_date"]),
                DurationMinutes = DbValueConverters.IntFromDb(reader["duration_minutes"]),
                EntryPhase = DbValueConverters.StringFromDb(reader["entry_phase"]),
                InstructionPhase = DbValueConverters.StringFromDb(reader["instruction_phase"]),
                PracticePhase = DbValueConverters.StringFromDb(reader["practice_phase"]),
                ClosingPhase = DbValueConverters.StringFromDb(reader["closing_phase"]),
                HomeworkText = DbValueConverters.StringFromDb(reader["homework_text"]),
                TimeNotes = DbValueConverters.StringFromDb(reader["time_notes"]),
                ContentJson = DbValueConverters.StringFromDb(reader["content_json"]),
                CreatedByAi = DbValueConverters.BoolFromDb(reader["created_by_ai"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }

        return lessonPlans;
    }
}
