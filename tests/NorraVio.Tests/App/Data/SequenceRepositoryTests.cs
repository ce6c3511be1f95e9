/*
 * Checks sequences and their plan rows. SaveAggregate writes both, a later save replaces the rows,
 * and reads order rows by SortOrder. A save for a missing sequence rolls back, lists skip archived
 * sequences, and delete cascades to the rows. Plan rows are read through the async
 * GetBySequenceIdAsync.
 */
using NorraVio.Models;
using NorraVio.Models.Planning;
using NorraVio.Repositories;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class SequenceRepositoryTests
{
    /// <summary>
    /// SubjectId is fixed to math, a subject that AddClassroom inserts into the test database.
    /// </summary>
    private static Sequence NewSequence(string classroomId, string title, int sortOrder = 0) => new()
    {
        ClassroomId = classroomId, SubjectId = "math", Title = title, SortOrder = sortOrder, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };

    private static SequencePlanRow Row(string lessonName, int sortOrder) => new() { LessonName = lessonName, SortOrder = sortOrder };

    [Fact]
    public async Task Sequence_IsSavedWithItsPlanRowsInOrder()
    {
        using var db = new TeachingDatabase();
        var sequences = new SequenceRepository(db.Connections);
        var rows = new SequencePlanRowRepository(db.Connections);
        var sequence = NewSequence(db.AddClassroom(), "Fractions");

        sequences.SaveAggregate(sequence, [Row("Intro", 0), Row("Practice", 1), Row("Test", 2)], isNew: true);
        sequence.Title = "Fractions II";
        // Rows are passed as Test with 1, then Intro with 0. The read returns Intro then Test, so
        // order comes from SortOrder, and Practice is gone.
        sequences.SaveAggregate(sequence, [Row("Test", 1), Row("Intro", 0)], isNew: false);

        Assert.Equal("Fractions II", sequences.GetById(sequence.Id)!.Title);
        Assert.Equal(["Intro", "Test"], (await rows.GetBySequenceIdAsync(sequence.Id)).Select(row => row.LessonName));
    }

    [Fact]
    public void SaveAggregate_ForMissingSequence_RollsBackThePlanRows()
    {
        using var db = new TeachingDatabase();
        var sequences = new SequenceRepository(db.Connections);
        db.AddClassroom();

        // Updating a sequence that was never stored throws InvalidOperationException or a subtype,
        // and no plan row is left.
        Assert.ThrowsAny<InvalidOperationException>(() => sequences.SaveAggregate(NewSequence("none", "Ghost"), [Row("Intro", 0)], isNew: false));
        Assert.Equal(0, db.Count("sequence_plan_rows"));
    }

    [Fact]
    public void Lists_AreOrderedBySortOrderAndSkipArchived()
    {
        using var db = new TeachingDatabase();
        var sequences = new SequenceRepository(db.Connections);
        var classroomId = db.AddClassroom();
        sequences.Insert(NewSequence(classroomId, "B", sortOrder: 1));
        sequences.Insert(NewSequence(classroomId, "A", sortOrder: 0));
        var archived = NewSequence(classroomId, "Old", sortOrder: 5);
        archived.Status = PlanStatus.Archived;
        sequences.Insert(archived);

        // B is inserted first with order 1, but A with order 0 comes first, and the archived Old
        // is left out.
        Assert.Equal(["A", "B"], sequences.GetByClassroomId(classroomId).Select(sequence => sequence.Title));
        // Old has order 5, yet the next order is 2, the highest non-archived order 1 plus one, so
        // GetNextSortOrder also skips archived sequences.
        Assert.Equal(2, sequences.GetNextSortOrder(classroomId, null, null));
    }

    [Fact]
    public async Task DeletingASequence_RemovesItsPlanRows()
    {
        using var db = new TeachingDatabase();
        var sequences = new SequenceRepository(db.Connections);
        var sequence = NewSequence(db.AddClassroom(), "Fractions");
        sequences.SaveAggregate(sequence, [Row("Intro", 0)], isNew: true);

        sequences.Delete(sequence.Id);

        Assert.Empty(await new SequencePlanRowRepository(db.Connections).GetBySequenceIdAsync(sequence.Id));
    }
}
