/*
 * Checks what the home screen reports. The shell facade is built from repositories over a test
 * database that holds one classroom and one material. The full service container is then used to
 * see how changes to the active teaching context feed the recent-contexts list. Clearing the
 * context adds no entry. Selecting a classroom alone adds a new entry ahead of the older one.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.Services;

public sealed class HomeScreenTests
{
    [Fact]
    public async Task GetHomeScreenAsync_ShowsTheClassroomAndItsMaterial()
    {
        using var db = new TeachingDatabase();
        var classroomId = db.AddClassroom("7b");
        var material = db.NewMaterial("Reading");
        material.ClassroomId = classroomId;
        var materials = new MaterialRepository(db.Connections);
        // Saved as a new aggregate with an empty parts list.
        materials.SaveAggregate(material, [], isNew: true);
        var c = db.Connections;
        // Every repository gets the same connection source, so the facade reads the classroom and
        // material saved just above.
        var facade = new RealAppShellFacade(new UserProfileRepository(c), new ClassroomRepository(c), new ArtifactRepository(c), materials,
            new WorksheetRepository(c), new TeachingWorksheetRepository(c), new EvaluationRepository(c), new RecentTeachingContextRepository(c));

        var home = await facade.GetHomeScreenAsync();

        Assert.True(home.DatabaseInitialized);
        Assert.Equal("7b", home.LastClassroomName);
        Assert.Equal((1, 1), (home.ClassroomCount, home.MaterialCount));
        Assert.Equal(["Reading"], home.RecentMaterialTitles);
        Assert.Equal("Reading", Assert.Single(home.RecentMaterials).Title);
    }

    [Fact]
    public async Task SettingAContext_PutsItFirstOnHomesRecentContexts()
    {
        using var app = new AppServices();
        var now = DateTime.UtcNow;
        // The subject, classroom and sequence are inserted directly so the context service has
        // real names to resolve. The classroom belongs to the first user profile already in the
        // container's database.
        app.Get<SubjectRepository>().Insert(new Subject { Id = "math", Code = "math", DisplayName = "Mathematics", LocalizedName = "Mathematics", SubjectGroup = "Custom", CreatedAt = now, UpdatedAt = now });
        app.Get<ClassroomRepository>().Insert(new Classroom { Id = "c7b", UserProfileId = app.Get<UserProfileRepository>().GetFirst()!.Id, Name = "7b", SubjectId = "math", GradeLevel = "7", CreatedAt = now, UpdatedAt = now });
        app.Get<SequenceRepository>().Insert(new Sequence { Id = "s1", ClassroomId = "c7b", SubjectId = "math", Title = "Fractions", CreatedAt = now, UpdatedAt = now });
        var context = app.Get<ActiveTeachingContextService>();
        var home = app.Get<HomeViewModel>();

        // A classroom-and-sequence context followed by an all-null one; the single entry below
        // shows that only the first was recorded.
        context.SetActiveContext("c7b", "s1", null);
        context.SetActiveContext(null, null, null);
        await home.LoadAsync();
        var recent = Assert.Single(home.RecentContexts);
        // The subject shows as its code with the grade after a bar, and a missing lesson shows as
        // No lesson.
        Assert.Equal(("7b", "math | 7", "Fractions", "No lesson"), (recent.ClassroomName, recent.SubjectGradeText, recent.SequenceTitle, recent.LessonTitle));

        context.SetActiveClassroom("c7b");
        await home.LoadAsync();
        // Selecting only the classroom records a new entry with no sequence, placed before the
        // earlier Fractions entry.
        Assert.Equal([null, "s1"], home.RecentContexts.Select(item => item.SequenceId));
    }
}
