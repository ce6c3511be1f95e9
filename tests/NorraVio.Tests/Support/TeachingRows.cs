/*
 * Inserts a math subject, a classroom for the first user profile and one 45-minute lesson in it
 * through the app's repositories, then returns the two new ids.
 */
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.Tests.Support;

/// <summary>A classroom with one lesson, written through the app's own repositories.</summary>
internal static class TeachingRows
{
    public static (string ClassroomId, string LessonId) AddClassroomWithLesson(AppServices app)
    {
        // One timestamp for every row keeps CreatedAt and UpdatedAt equal.
        var now = DateTime.UtcNow;
        app.Get<SubjectRepository>().Insert(new Subject { Id = "math", Code = "math", DisplayName = "Mathematics", LocalizedName = "Mathematics", SubjectGroup = "Custom", CreatedAt = now, UpdatedAt = now });
        // GetFirst is dereferenced with !, so the database must already hold a user profile.
        var classroom = new Classroom { Id = Guid.NewGuid().ToString("N"), UserProfileId = app.Get<UserProfileRepository>().GetFirst()!.Id, Name = "7b", SubjectId = "math", CreatedAt = now, UpdatedAt = now };
        app.Get<ClassroomRepository>().Insert(classroom);
        var lesson = new TeachingLesson { Id = Guid.NewGuid().ToString("N"), ClassroomId = classroom.Id, Title = "Fractions 1", LengthMinutes = 45, CreatedAt = now, UpdatedAt = now };
        app.Get<LessonRepository>().Insert(lesson);
        return (classroom.Id, lesson.Id);
    }
}
