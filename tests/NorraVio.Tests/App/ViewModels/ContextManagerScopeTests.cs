using Nito.AsyncEx;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The Context Manager holds the items of the active teaching context, and a change of
/// context reloads them as the shell's context change does. The test runs on one thread, as
/// the app's UI thread runs the reload that the context change starts.
/// </summary>
public sealed class ContextManagerScopeTests
{
    [Fact]
    public void ClassroomNote_IsNotKeptAfterSwitchingToAnotherClassroom() => AsyncContext.Run(async () =>
    {
        using var app = new AppServices();
        var (classroom7b, _) = TeachingRows.AddClassroomWithLesson(app);
        var now = DateTime.UtcNow;
        app.Get<ClassroomRepository>().Insert(new Classroom { Id = "c8a", UserProfileId = app.Get<UserProfileRepository>().GetFirst()!.Id, Name = "8a", SubjectId = "math", CreatedAt = now, UpdatedAt = now });
        var context = app.Get<ActiveTeachingContextService>();
        var contextManager = app.Get<ContextManagerViewModel>();
        context.SetActiveClassroom(classroom7b);
        await contextManager.ReloadForActiveContextAsync();
        var note = contextManager.AddTeacherNoteToTarget(contextManager.GetAddTargetForSection("classroom"), "Seating plan 7b", "Anna sits next to the window.");

        context.SetActiveClassroom("c8a");
        await contextManager.ReloadForActiveContextAsync();

        Assert.DoesNotContain(contextManager.GetCurrentItems(), item => item.Id == note.Id);
        context.SetActiveClassroom(classroom7b);
        await contextManager.ReloadForActiveContextAsync();
        Assert.Contains(contextManager.GetCurrentItems(), item => item.Id == note.Id);
    });
}
