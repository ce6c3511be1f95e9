/*
 * Checks context items and their stored forms. An item carries extracted-text data and a stack of
 * source representations, where each edit points back to what it replaces. The tests also cover
 * links to lessons, exclusion of removed items and cascade on delete. Items and representations
 * use separate repositories over the same connection factory. The representation id set during Add
 * is read back from the object for later calls.
 */
using NorraVio.Database;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class ContextItemRepositoryTests
{
    /// <summary>
    /// Every item sits in classroom scope c1, which the scope queries below filter on.
    /// </summary>
    private static ContextItem Item(string id) => new()
    {
        Id = id, DisplayName = "Article.pdf", ScopeKind = ContextScopeKind.Classroom, ScopeId = "c1", RubricKey = "sources", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };

    private static ContextItemData Data(string itemId, string text) => new() { Id = "data-" + itemId, ContextItemId = itemId, ExtractedText = text, ContentKind = "Text", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };

    /// <summary>
    /// Completed, not yet reviewed extractor output marked as preferred; no representation id is
    /// set here.
    /// </summary>
    private static ContextSourceRepresentation Extraction(string itemId) => new()
    {
        ContextItemId = itemId, Kind = SourceRepresentationKind.ExtractedText, Content = "Full text", ProducerKind = SourceRepresentationProducerKind.Extractor,
        ProcessingState = SourceRepresentationProcessingState.Completed, ReviewState = SourceRepresentationReviewState.NotReviewed, IsPreferred = true
    };

    [Fact]
    public void ContextItem_IsStoredWithItsDataAndSourceRepresentations()
    {
        using var db = new TeachingDatabase();
        var items = new ContextItemRepository(db.Connections);
        var representations = new ContextSourceRepresentationRepository(db.Connections);

        items.UpsertAggregate(Item("i1"), Data("i1", "Full text"));
        var extraction = Extraction("i1");
        representations.Add(extraction);
        // Accepting with teacher text adds a new representation instead of changing the
        // extraction.
        var edited = representations.EditedAccept("i1", extraction.RepresentationId, "Teacher text", DateTimeOffset.UtcNow);

        var stored = Assert.Single(items.GetByScopeWithData(ContextScopeKind.Classroom, "c1"));
        Assert.Equal(("Article.pdf", "Full text"), (stored.DisplayName, stored.ExtractedText));
        var stack = representations.GetByContextItemId("i1");
        // The edit comes first in the stack, and its parent id names the extraction it was made
        // from.
        Assert.Equal([edited.RepresentationId, extraction.RepresentationId], stack.Select(representation => representation.RepresentationId));
        Assert.Equal(extraction.RepresentationId, stack[0].ParentRepresentationId);
    }

    [Fact]
    public void LinkedLessonReference_DoesNotStopTheNextStart()
    {
        using var db = new TeachingDatabase();
        var item = Item("i1");
        item.SourceKind = ContextSourceKind.Lesson;
        item.DescriptionLine1 = "Lesson reference";
        new ContextItemRepository(db.Connections).UpsertAggregate(item, null);
        new ContextSourceLinkRepository(db.Connections).Add(new ContextSourceLink { ContextItemId = "i1", TargetId = "lesson-1", LinkKind = ContextSourceLinkKind.Lesson });

        // Runs the startup initializer on the existing file, which must neither fail on the linked
        // lesson reference nor drop the item.
        SqliteDatabaseInitializer.EnsureCreated(db.DatabasePath);

        Assert.Equal(1, db.Count("context_items"));
    }

    [Fact]
    public void RemovedItem_StaysOutUntilItsExclusionIsCleared()
    {
        using var db = new TeachingDatabase();
        var items = new ContextItemRepository(db.Connections);
        items.UpsertAggregate(Item("i1"), Data("i1", "Text"));

        // RemoveFromContext records an exclusion. A later upsert of the same id neither brings the
        // item back into the scope list nor keeps its data row.
        items.RemoveFromContext("i1");
        items.UpsertAggregate(Item("i1"), null);
        Assert.Empty(items.GetByScope(ContextScopeKind.Classroom, "c1"));
        Assert.Equal(0, db.Count("context_item_data"));

        // The item was stored as i1, yet clearing I1 lifts the exclusion, so this id comparison
        // ignores case.
        items.ClearExclusion("I1");
        items.UpsertAggregate(Item("i1"), null);
        Assert.Single(items.GetByScope(ContextScopeKind.Classroom, "c1"));
    }

    [Fact]
    public void RejectedRepresentation_CannotBeAcceptedAndDeletingTheItemRemovesItsRepresentations()
    {
        using var db = new TeachingDatabase();
        var items = new ContextItemRepository(db.Connections);
        var representations = new ContextSourceRepresentationRepository(db.Connections);
        items.UpsertAggregate(Item("i1"), null);
        var extraction = Extraction("i1");
        representations.Add(extraction);

        representations.Reject("i1", extraction.RepresentationId, DateTimeOffset.UtcNow);
        // Once a representation is rejected, Accept on it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => representations.Accept("i1", extraction.RepresentationId, DateTimeOffset.UtcNow));

        items.Delete("i1");
        // Deleting the item also removes every representation stored for it.
        Assert.Empty(representations.GetByContextItemId("i1"));
    }
}
