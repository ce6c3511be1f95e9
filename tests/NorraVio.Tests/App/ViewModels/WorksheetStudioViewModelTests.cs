using Microsoft.Extensions.DependencyInjection;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The worksheet studio as WinUIServiceRegistry wires it, on a teaching database in a temp folder.
/// </summary>
public sealed class WorksheetStudioViewModelTests
{
    private static async Task<WorksheetStudioViewModel> OpenAsync(ServiceProvider services, string? worksheetId = null)
    {
        var studio = services.GetRequiredService<WorksheetStudioViewModel>();
        await studio.InitializeAsync(new WorksheetStudioNavigationParameter { WorksheetId = worksheetId });
        return studio;
    }

    [Fact]
    public async Task SectionsWithPoints_AreSummedSavedAndReloaded()
    {
        using var db = new TeachingDatabase();
        using var services = new ServiceCollection().AddSoldeRenServices(db.DatabasePath).BuildServiceProvider();
        var studio = await OpenAsync(services);
        studio.Title = "Fractions";
        studio.AddSection();
        studio.ApplySectionEdit(studio.SelectedWorksheetSection!, "Exercise", "Halves", "Shade one half.", 3, null, null);
        studio.AddSection();
        studio.ApplyInlineSectionPointsText(studio.SelectedWorksheetSection!, "4");
        Assert.Equal(7, studio.WorksheetSections.Sum(section => section.Points));

        await studio.SaveAsync();
        Assert.Equal("Worksheet saved.", studio.StatusText);

        var reloaded = await OpenAsync(services, studio.WorksheetId);
        Assert.Equal("Fractions", reloaded.Title);
        Assert.Equal([("Halves", 3), ("New section", 4)], reloaded.WorksheetSections.Select(section => (section.Title, section.Points ?? 0)));
    }

    [Theory]
    [InlineData("1500", "999", 999)]
    [InlineData("-5", "0", 0)]
    [InlineData("abc", "2", 2)]
    [InlineData("", "", null)]
    public async Task InlinePoints_AreClampedAndInvalidTextKeepsThePreviousValue(string text, string shown, int? stored)
    {
        using var db = new TeachingDatabase();
        using var services = new ServiceCollection().AddSoldeRenServices(db.DatabasePath).BuildServiceProvider();
        var studio = await OpenAsync(services);
        studio.AddSection();
        var section = studio.SelectedWorksheetSection!;
        studio.ApplyInlineSectionPointsText(section, "2");

        Assert.Equal(shown, studio.ApplyInlineSectionPointsText(section, text));
        Assert.Equal(stored, section.Points);
    }

    [Fact]
    public async Task Save_WithoutTitle_StoresNothing()
    {
        using var db = new TeachingDatabase();
        using var services = new ServiceCollection().AddSoldeRenServices(db.DatabasePath).BuildServiceProvider();
        var studio = await OpenAsync(services);
        studio.AddSection();

        await studio.SaveAsync();

        Assert.Equal("Enter a worksheet title before saving.", studio.StatusText);
        Assert.Equal(0, db.Count("teaching_worksheets"));
    }
}
