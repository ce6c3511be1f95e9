/*
 * Code-behind for the creative add-ons page. It takes its view model from the app's service
 * container, sets it as the data context and loads it once the page has loaded. Add-on card button
 * clicks go either to an installation window or to an informational dialog.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Views;

public sealed partial class CreativeStudioPage : Page
{
    public CreativeStudioPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<CreativeStudioViewModel>();
        DataContext = ViewModel;
        Loaded += async (_, _) => await ViewModel.LoadAsync();
    }

    public CreativeStudioViewModel ViewModel { get; }

    private async void AddonAction_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element must carry the card view model in its Tag. Clicks from any other
        // element, or from cards whose workflow is not implemented, do nothing.
        if (sender is not FrameworkElement { Tag: CreativeAddonCardViewModel card } || !card.IsWorkflowImplemented)
        {
            return;
        }

        if (card.RequiresInstallation)
        {
            // Cards that need installation open the installation manager with the pipeline the
            // view model gives for that card, and no dialog is shown.
            AiInstallationManagerWindowHost.Show(ViewModel.InstallationPipelineFor(card));
            return;
        }

        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = card.DisplayName,
            Content = "This model-free Creative Add-on uses the configured local language model and the shared AI runtime queue. Its structured generation workflow is available through the central AI services.",
            CloseButtonText = "Close",
        }.ShowAsync();
    }
}
