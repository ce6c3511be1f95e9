/*
 * Checks lesson aggregates. SaveAggregate writes the lesson with its plan items and each item's
 * material attachments, keeping the given order. Deletes cascade from materials and lessons to the
 * rows that refer to them. Materials are inserted first so the attachments have rows to point at.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class LessonRepositoryTests
{
    /// <summary>
    /// Builds a plan item whose attachments follow the order of materialIds, with each title set to
    /// its id.
    /// </summary>
    private static LessonPlanItem Phase(string stage, params string[] materialIds)
    {
        var item = new LessonPlanItem { Stage = stage, Activity = stage + " activity" };
        foreach (var materialId in materialIds)
        {
            item.AttachedMaterials.Add(new LessonPlanItemMaterialAttachment { MaterialId = materialId, MaterialTitle = materialId });
        }

        return item;
    }

    private static TeachingLesson NewLesson(string classroomId) => new()
    {
        Id = Guid.NewGuid().ToString("N"), ClassroomId = classroomId, Title = "Fractions 1", LengthMinutes = 45, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };

    [Fact]
    public void Lesson_IsSavedWithPhasesAndAttachedMaterialsInOrder()
    {
        using var db = new TeachingDatabase();
        var lesson = NewLesson(db.AddClassroom());
        var materials = new MaterialRepository(db.Connections);
        var sheet = db.NewMaterial("Sheet");
        var video = db.NewMaterial("Video");
        materials.Insert(sheet);
        materials.Insert(video);

        // Entry attaches video before sheet, the reverse of the insert order, so the read shows
        // that attachment order is the order given.
        new LessonRepository(db.Connections).SaveAggregate(lesson, [Phase("Entry", video.Id, sheet.Id), Phase("Closing")], isNew: true);

        var items = new LessonPlanItemRepository(db.Connections).GetByLessonId(lesson.Id);
        Assert.Equal(["Entry", "Closing"], items.Select(item => item.Stage));
        var attachments = new LessonPlanItemMaterialRepository(db.Connections).GetByLessonPlanItemId(items[0].Id);
        Assert.Equal([video.Id, sheet.Id], attachments.Select(attachment => attachment.MaterialId));
    }

    [Fact]
    public void DeletingAMaterialOrTheLesson_RemovesWhatHangsOnIt()
    {
        using var db = new TeachingDatabase();
        var lesson = NewLesson(db.AddClassroom());
        var materials = new MaterialRepository(db.Connections);
        var sheet = db.NewMaterial("Sheet");
        materials.Insert(sheet);
        var lessons = new LessonRepository(db.Connections);
        lessons.SaveAggregate(lesson, [Phase("Entry", sheet.Id)], isNew: true);

        // Deleting the material removes its attachment row. Deleting the lesson afterwards removes
        // its plan items.
        materials.Delete(sheet.Id);
        Assert.Equal(0, db.Count("lesson_plan_item_materials"));
        lessons.Delete(lesson.Id);
        Assert.Equal(0, db.Count("lesson_plan_items"));
    }

    [Fact]
    public void SaveAggregate_WithoutId_IsRefused()
    {
        using var db = new TeachingDatabase();
        var lesson = NewLesson(db.AddClassroom());
        // An id of a single space is refused, so validation treats whitespace as missing.
        lesson.Id = " ";

        Assert.Throws<RepositoryValidationException>(() => new LessonRepository(db.Connections).SaveAggregate(lesson, [], isNew: true));
    }
}
