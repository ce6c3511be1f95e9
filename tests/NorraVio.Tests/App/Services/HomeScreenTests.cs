using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Services;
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
        materials.SaveAggregate(material, [], isNew: true);
        var c = db.Connections;
        var facade = new RealAppShellFacade(new UserProfileRepository(c), new ClassroomRepository(c), new ArtifactRepository(c), materials,
            new WorksheetRepository(c), new TeachingWorksheetRepository(c), new EvaluationRepository(c), new RecentTeachingContextRepository(c));

        var home = await facade.GetHomeScreenAsync();

        Assert.True(home.DatabaseInitialized);
        Assert.Equal("7b", home.LastClassroomName);
        Assert.Equal((1, 1), (home.ClassroomCount, home.MaterialCount));
        Assert.Equal(["Reading"], home.RecentMaterialTitles);
        Assert.Equal("Reading", Assert.Single(home.RecentMaterials).Title);
    }
}
