/*
 * Builds the app's real service container over a temporary teaching database, then drives the
 * classroom, sequence and lesson editors through their view models. Results are checked by reading
 * the repositories back or by loading a second view model. The constructor points the AppContext
 * data-root value at the database's folder and puts the bootstrap store there before building the
 * provider. Dispose undoes these steps in reverse. Each test resolves its view models with Get,
 * initialises them with a navigation parameter, edits properties, saves, and asserts on stored
 * rows or reloaded state.
 */
using NorraVio.Tests.Support;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The classroom, sequence and lesson editors as the container WinUIServiceRegistry builds
/// resolves them, on a teaching database in a temporary folder.
/// </summary>
public sealed class PlanningEditorTests : IDisposable
{
    private readonly TeachingDatabase _db = new();
    private readonly ServiceProvider _services;

    public PlanningEditorTests()
    {
        // The temporary database's folder is also the root for the bootstrap file, so everything
        // the test writes sits beside the database.
        var root = Path.GetDirectoryName(_db.DatabasePath)!;
        // The value is process-wide, so it is set before the container is built and cleared in
        // Dispose; leaving it set would carry this folder into later tests.
        AppContext.SetData("NorraVio.IsolatedTestDataRoot", root);
        var bootstrap = new ApplicationBootstrapStore(Path.Combine(root, "application_state.sqlite"));
        var services = new ServiceCollection().AddSoldeRenServices(_db.DatabasePath, bootstrap);
        // This is added after AddSoldeRenServices, and the last registration of a service type
        // wins, so GetRequiredService resolves this one for IStudentDataProtector.
        services.AddSingleton<IStudentDataProtector, PassThroughStudentDataProtector>();
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // The provider is disposed first, then the AppContext value is cleared, and only then is
        // the database removed, so the services it created are released before their folder goes.
        _services.Dispose();
        AppContext.SetData("NorraVio.IsolatedTestDataRoot", null);
        _db.Dispose();
    }

    /// <summary>
    /// GetRequiredService throws instead of returning null when a type is not registered, so a
    /// missing registration fails the test where it is resolved.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    [Fact]
    public async Task ClassroomEditor_SavesANewClassroomAndReloadsIt()
    {
        var editor = Get<ClassroomEditorViewModel>();
        await editor.InitializeAsync(new ClassroomEditorNavigationParameter());
        editor.Subject = "Mathematics";
        editor.Name = "7b Maths";
        editor.AvailableSoldeRends = "Whiteboard, Projector";

        Assert.True(await editor.SaveAsync());

        // Initialising with the saved ClassroomId makes the editor load the stored classroom, so
        // IsNew must be false and the three fields must come back as saved.
        var reloaded = Get<ClassroomEditorViewModel>();
        await reloaded.InitializeAsync(new ClassroomEditorNavigationParameter { ClassroomId = editor.ClassroomId });
        Assert.False(reloaded.IsNew);
        Assert.Equal(("7b Maths", "Mathematics", "Whiteboard, Projector"), (reloaded.Name, reloaded.Subject, reloaded.AvailableSoldeRends));
    }

    [Fact]
    public async Task SequenceEditor_AddsMovesRemovesRowsAndCreatesTheMissingLessonDrafts()
    {
        var classroomId = _db.AddClassroom();
        var editor = Get<SequenceEditorViewModel>();
        await editor.InitializeAsync(new SequenceEditorNavigationParameter { ClassroomId = classroomId });
        editor.Name = "Fractions";
        // The empty name adds a blank row, and the assertions below check how it is handled.
        foreach (var name in new[] { "Halves", "Quarters", "Scrap", "" })
        {
            editor.AddPlanRow();
            editor.PlanRows[^1].LessonName = name;
        }

        // Worked order: after the loop the rows are Halves, Quarters, Scrap, blank. Moving index 1
        // up gives Quarters, Halves, Scrap, blank, and removing index 2 then drops Scrap.
        editor.MovePlanRowUp(editor.PlanRows[1]);
        editor.RemovePlanRow(editor.PlanRows[2]);
        // This is expected to store the sequence and give each named row a lesson draft in the
        // classroom; the blank row gets no lesson and is not among the stored rows.
        await editor.CreateMissingLessonDraftsAsync();

        var lessons = Get<LessonRepository>().GetBySequenceId(editor.SequenceId);
        // Order() sorts the titles because the repository's return order is not what is under
        // test.
        Assert.Equal(["Halves", "Quarters"], lessons.Select(lesson => lesson.Title).Order());
        Assert.All(lessons, lesson => Assert.Equal(classroomId, lesson.ClassroomId));
        var rows = await Get<SequencePlanRowRepository>().GetBySequenceIdAsync(editor.SequenceId);
        // Stored SortOrder must keep the moved order, with Quarters before Halves.
        Assert.Equal(["Quarters", "Halves"], rows.OrderBy(row => row.SortOrder).Select(row => row.LessonName));
        // Every stored row must point at one of the new lessons, so each row was linked to the
        // draft made for it.
        Assert.All(rows, row => Assert.Contains(lessons, lesson => lesson.Id == row.LessonId));
    }

    [Fact]
    public async Task SequenceEditor_ReportsLessonDraftsThatCouldNotBeSavedInsteadOfThrowing()
    {
        var classroomId = _db.AddClassroom();
        var editor = Get<SequenceEditorViewModel>();
        await editor.InitializeAsync(new SequenceEditorNavigationParameter { ClassroomId = classroomId });
        editor.Name = "Fractions";
        editor.AddPlanRow();
        editor.PlanRows[^1].LessonName = "Halves";
        // The database refuses new lessons, as it does when the disk is full.
        using (var connection = _db.Connections.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // The trigger is created through a separate connection to the same database file, so
            // it also aborts the inserts the editor makes over its own connections.
            command.CommandText = "CREATE TRIGGER refuse_lessons BEFORE INSERT ON teaching_lessons BEGIN SELECT RAISE(ABORT, 'database or disk is full'); END;";
            command.ExecuteNonQuery();
        }

        await editor.CreateMissingLessonDraftsAsync();

        // The awaited call must complete without throwing and leave the failure in StatusText.
        Assert.StartsWith("The lesson drafts could not be saved.", editor.StatusText);
    }

    [Fact]
    public async Task LessonStudio_AddsOrdersAndAttachesPhasesAndSavesThem()
    {
        var classroomId = _db.AddClassroom();
        var material = _db.NewMaterial("Fraction cards");
        material.ClassroomId = classroomId;
        Get<MaterialRepository>().Insert(material);
        var studio = Get<LessonStudioViewModel>();
        await studio.InitializeAsync(new LessonStudioNavigationParameter { ClassroomId = classroomId });
        studio.Title = "Halves";
        // Trace: the items start as Warm-up, Practice, Closure. Selecting index 2 and moving it up
        // gives Warm-up, Closure, Practice, which is the order the reload must return.
        foreach (var stage in new[] { "Warm-up", "Practice", "Closure" })
        {
            studio.AddPlanItem();
            studio.LessonPlanItems[^1].Stage = stage;
        }

        studio.SelectedLessonPlanItem = studio.LessonPlanItems[2];
        studio.MoveSelectedPlanItemUp();
        Assert.True(studio.AttachMaterialToPlanItem(studio.LessonPlanItems[1], material.Id));
        // Attaching the same material to the same item a second time must return false and add
        // nothing.
        Assert.False(studio.AttachMaterialToPlanItem(studio.LessonPlanItems[1], material.Id));
        await studio.SaveAsync();

        var reloaded = Get<LessonStudioViewModel>();
        await reloaded.InitializeAsync(new LessonStudioNavigationParameter { LessonId = studio.LessonId });
        Assert.Equal(["Warm-up", "Closure", "Practice"], reloaded.LessonPlanItems.Select(item => item.Stage));
        // Index 1 is Closure after the move, so the attachment followed the item rather than its
        // starting position.
        Assert.Equal("Fraction cards", reloaded.LessonPlanItems[1].PrimaryAttachmentTitle);
    }

    [Fact]
    public async Task LessonStudio_DraftOfASavedLessonThatFailsToSave_StaysListed()
    {
        var studio = Get<LessonStudioViewModel>();
        await studio.InitializeAsync(new LessonStudioNavigationParameter { ClassroomId = _db.AddClassroom() });
        studio.Title = "Halves";
        await studio.SaveAsync();
        // A length that is not a plain number is set after the lesson was stored. The test expects
        // saving the resulting draft through the registry to return false and the draft to stay
        // listed.
        studio.LengthMinutes = "45 min";
        studio.PreserveDraftIfUnsaved();

        var registry = Get<SessionDraftRegistry>();
        Assert.False(await registry.SaveAsync(Assert.Single(registry.Drafts)));
        Assert.Single(registry.Drafts);
    }

    [Fact]
    public async Task LessonStudio_ContinuingTheDraftOfANeverSavedLesson_RestoresIt()
    {
        var studio = Get<LessonStudioViewModel>();
        await studio.InitializeAsync(new LessonStudioNavigationParameter { ClassroomId = _db.AddClassroom() });
        studio.Title = "Halves";
        studio.PreserveDraftIfUnsaved();

        var reopened = Get<LessonStudioViewModel>();
        // The lesson was never saved, so it has no stored id. The draft's RecoveryNavigationId is
        // passed as LessonId instead and must restore the unsaved title with the restore status
        // text.
        await reopened.InitializeAsync(new LessonStudioNavigationParameter { LessonId = Assert.Single(Get<SessionDraftRegistry>().Drafts).RecoveryNavigationId });

        Assert.Equal(("Halves", "Unsaved lesson draft restored."), (reopened.Title, reopened.StatusText));
    }

    [Fact]
    public async Task LessonStudio_CreatesAWorksheetFromTheStudentMaterialsOfASavedLessonOnly()
    {
        var classroomId = _db.AddClassroom();
        var material = _db.NewMaterial("Fraction cards");
        material.ClassroomId = classroomId;
        Get<MaterialRepository>().Insert(material);
        var studio = Get<LessonStudioViewModel>();
        await studio.InitializeAsync(new LessonStudioNavigationParameter { ClassroomId = classroomId });
        studio.Title = "Halves";
        studio.AddPlanItem();
        // The material is attached with "Worksheet" as the third argument, which is what the test
        // name ties to student materials.
        studio.AttachMaterialToPlanItem(studio.LessonPlanItems[0], material.Id, "Worksheet");

        // Before the lesson is saved, only a dialog message asking for a save is expected, and no
        // worksheet is written.
        await studio.CreateWorksheetFromLessonPlanAsync();
        Assert.Contains("Save the lesson", studio.PendingWorksheetCreationDialogMessage);
        Assert.Empty(Get<TeachingWorksheetRepository>().GetAll());

        await studio.SaveAsync();
        // Once the lesson is saved, the same call clears the pending message and writes one
        // worksheet tied to the lesson, with a single section for the attached material.
        await studio.CreateWorksheetFromLessonPlanAsync();
        Assert.Null(studio.PendingWorksheetCreationDialogMessage);
        var worksheet = Assert.Single(Get<TeachingWorksheetRepository>().GetAll());
        Assert.Equal(studio.LessonId, worksheet.LessonId);
        Assert.Equal(material.Id, Assert.Single(Get<WorksheetSectionRepository>().GetByWorksheetId(worksheet.Id)).MaterialId);
    }
}
