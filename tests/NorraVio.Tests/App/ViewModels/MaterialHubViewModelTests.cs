/*
 * Reads the category buttons from MaterialPage.xaml in the source tree. Setting each button's tag
 * as the hub's filter must keep exactly the cards of that category, in their unfiltered order.
 */
using System.Xml.Linq;
using NorraVio.Tests.Support;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>The material hub's wizard cards as MaterialPage shows and filters them.</summary>
public sealed class MaterialHubViewModelTests
{
    [Fact]
    public void EachCategoryButtonOfTheHub_KeepsOnlyItsCards()
    {
        using var app = new AppServices();
        var hub = app.Get<MaterialHubViewModel>();
        hub.Load();
        var all = hub.StudioWizardCards.ToList();
        // The loop climbs from the test output folder to the folder holding NorraVio.sln, so the
        // XAML is read from source. root.Parent! throws if no such folder exists.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "NorraVio.sln"))) root = root.Parent!;
        var page = XDocument.Load(Path.Combine(root.FullName, "006_NorraVioWinUI", "src", "Views", "MaterialPage.xaml"));
        var tags = page.Descendants().Where(e => (string?)e.Attribute("Click") == "MaterialCategory_Click").Select(e => (string)e.Attribute("Tag")!).ToList();

        // Exactly four buttons are expected, and each tag must match a category that leaves at
        // least one card.
        Assert.Equal(4, tags.Count);
        foreach (var tag in tags)
        {
            hub.SelectedCategoryFilter = tag;
            Assert.NotEmpty(hub.StudioWizardCards);
            Assert.Equal(all.Where(card => card.Category == tag).Select(card => card.Id), hub.StudioWizardCards.Select(card => card.Id));
        }
    }
}
