using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The shell's context bar, built from the same concrete services WinUIServiceRegistry registers
/// (repositories on the connection factory, ActiveTeachingContextService as the one context).
/// </summary>
public sealed class ShellViewModelTests
{
    /// <summary>
    /// Context is shared with the view model, so tests can set the context directly and the view
    /// model sees it.
    /// </summary>
    private sealed class Shell
    {
        public Shell(TeachingDatabase db)
        {
            Sequences = new SequenceRepository(db.Connections);
            Lessons = new LessonRepository(db.Connections);
            Context = NewContext(db);
            ViewModel = new ShellViewModel(
                Context,
                new ClassroomRepository(db.Connections),
                Sequences,
                Lessons,
                new AppPreferencesRepository(db.Connections),
                new NavigationItemDefinitionService());
        }

        public SequenceRepository Sequences { get; }
        public LessonRepository Lessons { get; }
        public ActiveTeachingContextService Context { get; }
        public ShellViewModel ViewModel { get; }
    }

    /// <summary>
    /// Each call builds a new context service over the same database. A later one reads what an
    /// earlier one stored.
    /// </summary>
    private static ActiveTeachingContextService NewContext(TeachingDatabase db) => new(
        new UserProfileRepository(db.Connections),
        new ClassroomRepository(db.Connections),
        new SequenceRepository(db.Connections),
        new LessonRepository(db.Connections),
        new RecentTeachingContextRepository(db.Connections));

    private static string AddSecondClassroom(TeachingDatabase db, string name)
    {
        // Guid "N" gives 32 hex digits with no hyphens, the same form as the other helpers' ids.
        var classroom = new Classroom { Id = Guid.NewGuid().ToString("N"), UserProfileId = db.UserId, Name = name, SubjectId = "math", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        new ClassroomRepository(db.Connections).Insert(classroom);
        return classroom.Id;
    }

    private static string AddSequence(Shell shell, string classroomId, string title)
    {
        var sequence = new Sequence { Id = Guid.NewGuid().ToString("N"), ClassroomId = classroomId, SubjectId = "math", Title = title, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        shell.Sequences.Insert(sequence);
        return sequence.Id;
    }

    private static string AddLesson(Shell shell, string classroomId, string sequenceId, string title)
    {
        var lesson = new TeachingLesson { Id = Guid.NewGuid().ToString("N"), ClassroomId = classroomId, SequenceId = sequenceId, Title = title, LengthMinutes = 45, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        shell.Lessons.Insert(lesson);
        return lesson.Id;
    }

    [Fact]
    public async Task ChoosingClassroomSequenceAndLesson_SetsTheContextAndItOutlivesTheSession()
    {
        using var db = new TeachingDatabase();
        var shell = new Shell(db);
        var classroomId = db.AddClassroom("7b");
        var sequenceId = AddSequence(shell, classroomId, "Fractions");
        var lessonId = AddLesson(shell, classroomId, sequenceId, "Halves");

        // Levels are chosen in order, classroom, then sequence, then lesson. Each has one option,
        // hence Single.
        await shell.ViewModel.LoadContextSwitchOptionsAsync();
        await shell.ViewModel.SelectClassroomAsync(shell.ViewModel.ClassroomOptions.Single());
        await shell.ViewModel.SelectSequenceAsync(shell.ViewModel.SequenceOptions.Single());
        await shell.ViewModel.SelectLessonAsync(shell.ViewModel.LessonOptions.Single());

        Assert.Equal((classroomId, sequenceId, lessonId), (shell.ViewModel.ActiveClassroomId, shell.ViewModel.ActiveSequenceId, shell.ViewModel.ActiveLessonId));
        Assert.Equal(["7b", "Fractions", "Halves"], [shell.ViewModel.ClassroomContextLabel, shell.ViewModel.SequenceContextLabel, shell.ViewModel.LessonContextLabel]);
        // A new context service reads the same ids, so the choice was stored, not only held in
        // memory.
        var reopened = NewContext(db);
        Assert.Equal((classroomId, sequenceId, lessonId), (reopened.ActiveClassroomId, reopened.ActiveSequenceId, reopened.ActiveLessonId));
    }

    [Fact]
    public async Task ChoosingAnotherClassroom_DropsSequenceAndLessonAndTheirOptions()
    {
        using var db = new TeachingDatabase();
        var shell = new Shell(db);
        var classroomId = db.AddClassroom("7b");
        var otherId = AddSecondClassroom(db, "8a");
        var sequenceId = AddSequence(shell, classroomId, "Fractions");
        AddLesson(shell, classroomId, sequenceId, "Halves");
        // The context is set on the service, not through the view model, and switching classroom
        // must still drop it.
        shell.Context.SetActiveContext(classroomId, sequenceId, null);

        // Only Id is set. Selecting needs no label.
        await shell.ViewModel.SelectClassroomAsync(new ClassroomSelectionItem { Id = otherId });

        Assert.Equal(otherId, shell.ViewModel.ActiveClassroomId);
        Assert.Null(shell.ViewModel.ActiveSequenceId);
        Assert.Empty(shell.ViewModel.SequenceOptions);
        Assert.Empty(shell.ViewModel.LessonOptions);
    }

    [Fact]
    public async Task SequenceOfAnotherClassroom_IsRefusedAndEjectClearsTheClassroom()
    {
        using var db = new TeachingDatabase();
        var shell = new Shell(db);
        var classroomId = db.AddClassroom("7b");
        var foreignSequenceId = AddSequence(shell, AddSecondClassroom(db, "8a"), "Other");
        await shell.ViewModel.SelectClassroomAsync(new ClassroomSelectionItem { Id = classroomId });

        // A sequence belonging to 8a is refused while 7b is active, and the classroom stays.
        await shell.ViewModel.SelectSequenceAsync(new SequenceSelectionItem { Id = foreignSequenceId });
        Assert.Null(shell.ViewModel.ActiveSequenceId);
        Assert.Equal(classroomId, shell.ViewModel.ActiveClassroomId);

        // The IsNoClassroom item ejects the classroom, and the label returns to its prompt.
        await shell.ViewModel.SelectClassroomAsync(new ClassroomSelectionItem { IsNoClassroom = true });
        Assert.Null(shell.ViewModel.ActiveClassroomId);
        Assert.Equal("Choose classroom", shell.ViewModel.ClassroomContextLabel);
    }
}
