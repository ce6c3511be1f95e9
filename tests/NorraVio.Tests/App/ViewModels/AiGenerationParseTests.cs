/*
 * Runs lesson-plan, worksheet and material-wizard generation through view models resolved from
 * AppServices with a llama server process. Each test then checks the parsed answer in the view
 * model's lists and status text.
 */
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// Lesson, worksheet and material generation as their pages run them, through the app's services
/// and the llama-server stand-in, which answers in the shape each prompt asks for, so the answer
/// takes the parse-and-map path instead of the raw fallback.
/// </summary>
public sealed class AiGenerationParseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own services and server,
    /// released in Dispose.
    /// </summary>
    private readonly AppServices _app = new(withLlamaServer: true);

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task LessonPlanGeneration_MapsThePhasesOfTheAnswer()
    {
        var studio = _app.Get<LessonStudioViewModel>();
        await studio.InitializeAsync(new LessonStudioNavigationParameter());
        studio.LessonAiInstructions = "Introduce halves and quarters by folding paper.";

        await studio.GenerateLessonPlanWithEldeNorAsync();

        Assert.StartsWith("Lesson plan generated.", studio.StatusText);
        // Besides confirming generation, the status reports planned time against the lesson
        // length, here 10 of 45 minutes, so a short plan is flagged but still kept.
        Assert.Contains("only 10 minutes of 45 minutes were planned", studio.StatusText);
        Assert.Equal(2, studio.LessonPlanItems.Count);
        Assert.Contains("Teacher:", studio.LessonPlanItems[0].Activity);
        Assert.Contains("Students:", studio.LessonPlanItems[0].Activity);
        Assert.Equal("Homework", studio.LessonPlanItems[1].Stage);
    }

    [Fact]
    public async Task WorksheetGeneration_ParsesTheSectionsAndLinksNoInventedMaterial()
    {
        var studio = _app.Get<WorksheetStudioViewModel>();
        await studio.InitializeAsync(new WorksheetStudioNavigationParameter());
        studio.Title = "Fractions";

        await studio.GenerateWorksheetWithEldeNorAsync();

        Assert.Equal("Worksheet generated.", studio.StatusText);
        Assert.Equal(2, studio.WorksheetSections.Count);
        // The first section links no material. A reference to a material that doesn't exist stays
        // as text in the teacher notes instead of becoming a link.
        Assert.Null(studio.WorksheetSections[0].MaterialId);
        Assert.Equal("Teacher Notes", studio.WorksheetSections[1].SectionType);
        Assert.Contains("Unknown material reference", studio.WorksheetSections[1].Content);
    }

    [Fact]
    public async Task MaterialWizardDraft_ParsesIntoStudentPageAndSolutionParts()
    {
        var wizard = _app.Get<MaterialViewModel>();
        var parameter = new MaterialWizardNavigationParameter { WizardId = "board-note" };
        // The wizard is prepared in the order its page uses: route resolved, parameter applied,
        // wizard initialized, then context and data loaded.
        Assert.True(MaterialRouteId.TryCreate(parameter.WizardId, out var route));
        Assert.True(_app.Get<IMaterialCapabilityRegistry>().TryResolveRoute(route, out var definition));
        wizard.ApplyNavigationParameter(parameter);
        wizard.InitializeWizard(definition);
        await wizard.LoadContextAsync(parameter);
        await wizard.LoadAsync();
        wizard.Topic = "Fractions";

        await wizard.GenerateMaterialCommand.ExecuteAsync();

        Assert.Equal("Generated sectioned plain-text material.", wizard.StatusText);
        // The draft must split into exactly these three parts, in this order.
        Assert.Equal(["StudentPage", "Solution", "DidacticRemarks"], wizard.MaterialParts.Select(part => part.PartKind));
    }
}
