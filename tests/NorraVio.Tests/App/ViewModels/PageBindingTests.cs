using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// The pages' {Binding} names against the view model each code-behind sets as DataContext: WinUI binds
/// a name the view model lacks to nothing, silently.
/// </summary>
public sealed class PageBindingTests
{
    // Home's empty-list messages have no value of that meaning in the app yet.
    private static readonly string[] KnownUnbound = ["NoRecentMaterialsMessage", "NoRecentWorksheetsMessage", "NoRecentEvaluationsMessage"];

    [Theory]
    [InlineData("FreeChatPage.xaml")]
    [InlineData("CombineFeedbackPage.xaml")]
    [InlineData("EvaluationStudioPage.xaml")]
    [InlineData("ReportReviewPage.xaml")]
    [InlineData("MaterialWizardPage.xaml")]
    [InlineData("HomePage.xaml")]
    public void EachBindingOutsideItemTemplates_NamesAPropertyOfThePagesViewModel(string pageFile)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "NorraVio.sln"))) root = root.Parent!;
        var page = XDocument.Load(Path.Combine(root.FullName, "006_NorraVioWinUI", "src", "Views", pageFile));
        var x = page.Root!.GetNamespaceOfPrefix("x")!;
        var pageType = typeof(NorraVio.WinUI.Views.HomePage).Assembly.GetType((string)page.Root.Attribute(x + "Class")!, throwOnError: true)!;
        var viewModelType = pageType.GetProperty("ViewModel")!.PropertyType;

        var names = page.Descendants()
            .Where(element => !element.Ancestors().Any(ancestor => ancestor.Name.LocalName == "DataTemplate"))
            .SelectMany(element => element.Attributes())
            .Select(attribute => Regex.Match(attribute.Value, @"^\{Binding\s+(?:Path=)?(\w+)(?=[\s,.}])(?![^}]*\b(?:ElementName|RelativeSource|Source)=)"))
            .Where(match => match.Success)
            .Select(match => match.Groups[1].Value)
            .Distinct();

        Assert.DoesNotContain(names, name => viewModelType.GetProperty(name) is null && !KnownUnbound.Contains(name));
    }
}
