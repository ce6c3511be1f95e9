/*
 * Checks classroom persistence: insert, update, lookup and delete by id, and archive filtering in
 * lists and counts. It also checks a refused insert whose subject does not exist, and the
 * initializer's behaviour when run again. Each test gets its own database file from
 * TeachingDatabase, which has already run the initializer once and created the first user profile.
 */
using NorraVio.Database;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class ClassroomRepositoryTests
{
    [Fact]
    public void Classroom_IsCreatedEditedAndDeleted()
    {
        using var db = new TeachingDatabase();
        var repository = new ClassroomRepository(db.Connections);
        // SubjectId has to name a stored subject, so AddSubject inserts one first.
        var classroom = new Classroom { Id = "c1", UserProfileId = db.UserId, Name = "7b", SubjectId = db.AddSubject(), SchoolYear = "2025/26", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };

        repository.Insert(classroom);
        classroom.Name = "7c";
        classroom.Term = "Spring";
        repository.Update(classroom);

        var stored = repository.GetById("c1")!;
        Assert.Equal(("7c", "Spring", "2025/26"), (stored.Name, stored.Term, stored.SchoolYear));
        repository.Delete("c1");
        Assert.Null(repository.GetById("c1"));
    }

    [Fact]
    public void ArchivedClassrooms_AreLeftOutUnlessAsked()
    {
        using var db = new TeachingDatabase();
        var repository = new ClassroomRepository(db.Connections);
        var archived = repository.GetById(db.AddClassroom("old"))!;
        archived.IsArchived = true;
        repository.Update(archived);

        // An archived classroom drops out of the default list and out of CountByUser, and appears
        // only with includeArchived.
        Assert.Empty(repository.GetByUser(db.UserId));
        Assert.Single(repository.GetByUser(db.UserId, includeArchived: true));
        Assert.Equal(0, repository.CountByUser(db.UserId));
    }

    [Fact]
    public void Classroom_WithUnknownSubject_IsRefusedAndNothingIsStored()
    {
        using var db = new TeachingDatabase();
        var repository = new ClassroomRepository(db.Connections);

        // Inserting with a subject id that has no row throws StorageOperationException, and the
        // count confirms no classroom row remains.
        Assert.Throws<StorageOperationException>(() => repository.Insert(new Classroom { Id = "c1", UserProfileId = db.UserId, Name = "7b", SubjectId = "missing" }));
        Assert.Equal(0, db.Count("classrooms"));
    }

    [Fact]
    public void Initializer_CanRunTwiceAndRefusesTheOldStudentTables()
    {
        using var db = new TeachingDatabase();
        // A second run on an existing file must leave exactly one user profile instead of adding
        // another.
        SqliteDatabaseInitializer.EnsureCreated(db.DatabasePath);
        Assert.Equal(1, db.Count("user_profiles"));

        using (var connection = db.Connections.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Creating a student_profiles table by hand makes the next initializer run throw
            // InvalidOperationException.
            command.CommandText = "CREATE TABLE student_profiles (id TEXT);";
            command.ExecuteNonQuery();
        }

        Assert.Throws<InvalidOperationException>(() => SqliteDatabaseInitializer.EnsureCreated(db.DatabasePath));
    }
}
