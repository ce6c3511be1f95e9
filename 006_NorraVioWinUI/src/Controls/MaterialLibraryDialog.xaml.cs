/*
 * Lets the user pick a material through a library view model taken from the app's service
 * container, and exposes the chosen id and whether to open it as a copy for the caller to read
 * after the dialog closes. Each opening resets the results and reloads the list, and closing
 * disposes the view model. The primary button opens the selection and the secondary button opens a
 * copy, and both keep the dialog open while nothing is selected.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Controls;

public sealed partial class MaterialLibraryDialog : ContentDialog
{
    public MaterialLibraryViewModel ViewModel { get; }

    public MaterialLibraryDialog()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model is not registered.
        ViewModel = App.Services.GetRequiredService<MaterialLibraryViewModel>();
        DataContext = ViewModel;
        Opened += MaterialLibraryDialog_Opened;
        Closed += (_, _) => ViewModel.Dispose();
    }

    public string? SelectedMaterialId { get; private set; }
    public bool OpenAsCopy { get; private set; }

    private void MaterialLibraryDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Results are cleared on each open so an earlier choice is not reported again.
        SelectedMaterialId = null;
        OpenAsCopy = false;
        ViewModel.Load();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e) => ViewModel.ClearFilters();

    private void MaterialsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Only MaterialSummary items change the selection.
        if (e.ClickedItem is MaterialSummary material)
            ViewModel.SelectMaterial(material);
    }

    private void MaterialLibraryDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        OpenAsCopy = false;
        SelectedMaterialId = ViewModel.GetSelectedMaterialId();
        // Cancelling keeps the dialog open until a material is selected.
        if (string.IsNullOrWhiteSpace(SelectedMaterialId))
            args.Cancel = true;
    }

    private void MaterialLibraryDialog_SecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Set before the check; when it cancels, the dialog stays open and the primary button
        // resets it.
        OpenAsCopy = true;
        SelectedMaterialId = ViewModel.GetSelectedMaterialId();
        if (string.IsNullOrWhiteSpace(SelectedMaterialId))
            args.Cancel = true;
    }
}
