/*
 * Checks worksheet aggregates. SaveAggregate writes a worksheet with its sections and source
 * references, and a later save replaces the sections in the given order. Deleting cascades to
 * both. Saves without an id, or for a worksheet never inserted, fail. Sections and source
 * references are read through their own repositories on the same database.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class WorksheetRepositoryTests
{
    /// <summary>
    /// Sections carry no sort order, so their order can only come from their position in the list.
    /// </summary>
    private static WorksheetSection Section(string title) => new() { SectionType = "Exercise", Title = title, Content = title + " content", Points = 4 };

    private static TeachingWorksheet NewWorksheet(string classroomId) => new()
    {
        Id = Guid.NewGuid().ToString("N"), ClassroomId = classroomId, Title = "Fractions test", LengthMinutes = 45, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };

    [Fact]
    public void Worksheet_IsSavedWithSectionsInOrder()
    {
        using var db = new TeachingDatabase();
        var worksheets = new TeachingWorksheetRepository(db.Connections);
        var worksheet = NewWorksheet(db.AddClassroom());

        worksheets.SaveAggregate(worksheet, [Section("Warm-up"), Section("Main")], [], isNew: true);
        worksheet.Title = "Fractions quiz";
        // Three sections in a new order replace the two saved before, and they are read back in
        // list order.
        worksheets.SaveAggregate(worksheet, [Section("Main"), Section("Bonus"), Section("Warm-up")], [], isNew: false);

        Assert.Equal("Fractions quiz", worksheets.GetById(worksheet.Id)!.Title);
        var sections = new WorksheetSectionRepository(db.Connections).GetByWorksheetId(worksheet.Id);
        Assert.Equal(["Main", "Bonus", "Warm-up"], sections.Select(section => section.Title));
    }

    [Fact]
    public void SourceReferences_AreStoredWithTheWorksheetAndCascadeOnDelete()
    {
        using var db = new TeachingDatabase();
        var worksheets = new TeachingWorksheetRepository(db.Connections);
        var sources = new WorksheetSourceReferenceRepository(db.Connections);
        var worksheet = NewWorksheet(db.AddClassroom());
        // Two selected segment ids are given, and after storage they are checked by count.
        var source = new WorksheetSourceReference { SourceId = "ctx-1", SourceTitle = "Article", IsIncluded = true, SelectedSegmentIds = ["s1", "s2"] };

        worksheets.SaveAggregate(worksheet, [Section("Main")], [source], isNew: true);

        var stored = Assert.Single(sources.GetWorksheetSources(worksheet.Id));
        Assert.Equal(("ctx-1", true, 2), (stored.SourceId, stored.IsIncluded, stored.SelectedSegmentIds.Count));
        // Reverse lookup from a source id to the worksheets that reference it.
        Assert.Equal([worksheet.Id], sources.GetReferencingWorksheetIds("ctx-1"));
        worksheets.Delete(worksheet.Id);
        Assert.Equal(0, db.Count("worksheet_sections") + db.Count("worksheet_source_references"));
    }

    [Fact]
    public void SaveAggregate_WithoutIdOrForMissingWorksheet_Fails()
    {
        using var db = new TeachingDatabase();
        var worksheets = new TeachingWorksheetRepository(db.Connections);
        var worksheet = NewWorksheet(db.AddClassroom());

        // A save with isNew false for a worksheet never inserted throws InvalidOperationException,
        // and its sections are not kept.
        Assert.Throws<InvalidOperationException>(() => worksheets.SaveAggregate(worksheet, [Section("Main")], [], isNew: false));
        Assert.Equal(0, db.Count("worksheet_sections"));
        worksheet.Id = "";
        // An empty id with isNew true is refused with RepositoryValidationException.
        Assert.Throws<RepositoryValidationException>(() => worksheets.SaveAggregate(worksheet, [], [], isNew: true));
    }
}
