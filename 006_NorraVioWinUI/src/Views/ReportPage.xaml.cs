/*
 * Shows the report library once protected content is unlocked, then loads its projects. Buttons
 * carry either a project list item or a report type card in Tag. Clicking one opens the new-report
 * page, either for an existing project with its id and type or for a new project of the chosen
 * type.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class ReportPage : Page
{
    public ReportStudioViewModel ViewModel { get; }
    private readonly ShellNavigationService _navigation;
    public ReportPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<ReportStudioViewModel>();
        _navigation = App.Services.GetRequiredService<ShellNavigationService>();
        DataContext = ViewModel;
        Loaded += ReportPage_Loaded;
    }
    private async void ReportPage_Loaded(object sender, RoutedEventArgs e)
    {
        var unlock = await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Report library");
        // When unlock is refused, the page content is replaced by a message and LoadProjects is
        // never called.
        if (!unlock) { Content = new TextBlock { Text = "Protected report content is locked. Navigate back to unlock it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) }; return; }
        ViewModel.LoadProjects();
    }
    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match ignores clicks whose sender is not a Button tagged with a project list
        // item.
        if (sender is Button { Tag: ReportProjectListItem item }) _navigation.NavigateToNewReport(new NewReportNavigationParameter { ReportProjectId = item.Id, ReportType = item.TypeIdentity });
    }

    private void ReportType_Click(object sender, RoutedEventArgs e)
    {
        // Only cards whose CanOpen is true navigate, and the parameter has no project id, so the
        // setup page starts a new project of that type.
        if (sender is not Button { Tag: ReportTypeCardViewModel { CanOpen: true } item }) return;
        _navigation.NavigateToNewReport(new NewReportNavigationParameter { ReportType = item.Type });
    }
}
