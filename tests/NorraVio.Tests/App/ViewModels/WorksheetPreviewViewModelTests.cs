using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>The worksheet preview window's view model, opened with the studio's preview parameter.</summary>
public sealed class WorksheetPreviewViewModelTests
{
    [Fact]
    public async Task ThePreview_ShowsTheStudiosWorksheetWithSolutionsOnlyWhenAsked()
    {
        using var app = new AppServices();
        var studio = app.Get<WorksheetStudioViewModel>();
        await studio.InitializeAsync(new WorksheetStudioNavigationParameter());
        studio.Title = "Fractions";
        studio.LearningObjectives = "Students halve numbers.";
        studio.AddSection();
        studio.ApplySectionEdit(studio.SelectedWorksheetSection!, "Exercise", "Halves", "Shade one half.", 3, null, null);
        studio.AddSection();
        studio.ApplySectionEdit(studio.SelectedWorksheetSection!, "Solution", "Key", "Half of 8 is 4.", null, null, null);
        var preview = app.Get<WorksheetPreviewViewModel>();

        await preview.InitializeAsync(studio.CreatePreviewNavigationParameter());

        Assert.Equal(("Fractions", "Students halve numbers."), (preview.Title, preview.LearningObjectives));
        Assert.Equal(["Halves"], preview.VisibleSections.Select(section => section.Title));
        Assert.Equal("Shade one half.", preview.VisibleSections[0].Instructions);
        preview.ShowSolutions = true;
        Assert.Equal(["Halves", "Key"], preview.VisibleSections.Select(section => section.Title));
    }
}
