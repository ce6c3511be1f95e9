using NorraVio.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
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
/// The worksheet studio as WinUIServiceRegistry wires it, on a teaching database in a temp folder.
/// DPAPI exists only on Windows, so the student vault gets a pass-through protector.
/// </summary>
public sealed class WorksheetStudioViewModelTests : IDisposable
{
    private readonly TeachingDatabase _db = new();
    private readonly ServiceProvider _services;

    public WorksheetStudioViewModelTests()
    {
        var root = Path.GetDirectoryName(_db.DatabasePath)!;
        AppContext.SetData("NorraVio.IsolatedTestDataRoot", root);
        var bootstrap = new ApplicationBootstrapStore(Path.Combine(root, "application_state.sqlite"));
        _services = new ServiceCollection().AddSoldeRenServices(_db.DatabasePath, bootstrap)
            .AddSingleton<IStudentDataProtector, PassThroughStudentDataProtector>().BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        AppContext.SetData("NorraVio.IsolatedTestDataRoot", null);
        _db.Dispose();
    }

    private async Task<WorksheetStudioViewModel> OpenAsync(string? worksheetId = null)
    {
        var studio = _services.GetRequiredService<WorksheetStudioViewModel>();
        await studio.InitializeAsync(new WorksheetStudioNavigationParameter { WorksheetId = worksheetId });
        return studio;
    }

    [Fact]
    public async Task SectionsWithPoints_AreSummedSavedAndReloaded()
    {
        var studio = await OpenAsync();
        studio.Title = "Fractions";
        studio.AddSection();
        studio.ApplySectionEdit(studio.SelectedWorksheetSection!, "Exercise", "Halves", "Shade one half.", 3, null, null);
        studio.AddSection();
        studio.ApplyInlineSectionPointsText(studio.SelectedWorksheetSection!, "4");
        Assert.Equal(7, studio.WorksheetSections.Sum(section => section.Points));

        await studio.SaveAsync();
        Assert.Equal("Worksheet saved.", studio.StatusText);

        var reloaded = await OpenAsync(studio.WorksheetId);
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
        var studio = await OpenAsync();
        studio.AddSection();
        var section = studio.SelectedWorksheetSection!;
        studio.ApplyInlineSectionPointsText(section, "2");

        Assert.Equal(shown, studio.ApplyInlineSectionPointsText(section, text));
        Assert.Equal(stored, section.Points);
    }

    [Fact]
    public async Task Save_WithoutTitle_StoresNothing()
    {
        var studio = await OpenAsync();
        studio.AddSection();

        await studio.SaveAsync();

        Assert.Equal("Enter a worksheet title before saving.", studio.StatusText);
        Assert.Equal(0, _db.Count("teaching_worksheets"));
    }

    [Fact]
    public async Task Delete_KeepsTheUnsavedDraftOfAnotherWorksheet()
    {
        var halves = await OpenAsync();
        halves.Title = "Halves";
        await halves.SaveAsync();
        var quarters = await OpenAsync();
        quarters.Title = "Quarters";
        await quarters.SaveAsync();
        var edited = await OpenAsync(quarters.WorksheetId);
        edited.Title = "Quarters and eighths";
        edited.PreserveDraftIfUnsaved();

        await (await OpenAsync(halves.WorksheetId)).DeleteAsync();

        var registry = _services.GetRequiredService<SessionDraftRegistry>();
        Assert.True(await registry.SaveAsync(Assert.Single(registry.Drafts)));
        Assert.Equal("Quarters and eighths", (await OpenAsync(quarters.WorksheetId)).Title);
    }
}
