/*
 * Test helper that gives each test a fresh teaching database in its own temporary folder. The
 * database is created by the startup initializer and opened through the app's SQLite connection
 * factory. The helper records the first user profile's id for owned rows. It can insert a subject
 * or classroom, build an unsaved material and count a table's rows. Dispose clears connection
 * pools before deleting the folder.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Database;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Composition;

namespace NorraVio.Tests.App.Data;

/// <summary>
/// A teaching database file in its own temporary folder, created by SqliteDatabaseInitializer and
/// opened through the connection factory the app registers.
/// </summary>
internal sealed class TeachingDatabase : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives every test its own folder and database file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-data-" + Guid.NewGuid().ToString("N"));

    public TeachingDatabase()
    {
        DatabasePath = Path.Combine(_folder, "teaching.db");
        SqliteDatabaseInitializer.EnsureCreated(DatabasePath);
        Connections = new SqliteDatabaseConnectionFactory(DatabasePath);
        // The initializer has already created a user profile, and its id becomes the owner of
        // every row the helpers build.
        UserId = new UserProfileRepository(Connections).GetFirst()!.Id;
    }

    public string DatabasePath { get; }
    public SqliteDatabaseConnectionFactory Connections { get; }
    public string UserId { get; }

    /// <summary>
    /// Fills every text field with the id and returns it, so callers can use the result directly as
    /// a SubjectId.
    /// </summary>
    public string AddSubject(string id = "math")
    {
        new SubjectRepository(Connections).Insert(new Subject
        {
            Id = id, Code = id, DisplayName = id, LocalizedName = id, SubjectGroup = "Custom",
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        });
        return id;
    }

    public string AddClassroom(string name = "7b")
    {
        // Each classroom gets a fresh id and a subject inserted through AddSubject with its
        // default id.
        var classroom = new Classroom { Id = Guid.NewGuid().ToString("N"), UserProfileId = UserId, Name = name, SubjectId = AddSubject(), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        new ClassroomRepository(Connections).Insert(classroom);
        return classroom.Id;
    }

    /// <summary>
    /// Only builds the object; callers insert it themselves. Its SubjectId is math, so that subject
    /// has to exist before it is saved.
    /// </summary>
    public Material NewMaterial(string title) => new()
    {
        Id = Guid.NewGuid().ToString("N"), UserProfileId = UserId, SubjectId = "math", Title = title,
        MaterialType = MaterialType.Text, SourceType = MaterialSourceType.Manual, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };

    public long Count(string table)
    {
        using var connection = Connections.OpenConnection();
        using var command = connection.CreateCommand();
        // A table name cannot be bound as a parameter, so it goes into the SQL text; SQLite
        // returns COUNT(*) as a long.
        command.CommandText = $"SELECT COUNT(*) FROM {table};";
        return (long)command.ExecuteScalar()!;
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared first to let the folder
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
