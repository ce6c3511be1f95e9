using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Asks for the type and placement of one file of an import batch through the external file
/// import dialog. Once a plan exists its placement is offered again for the next file. Returns
/// null when the teacher cancels.
/// </summary>
public static class ImportedResourceAssistantDialog
{
    public static async Task<ImportedResourceRequest?> PromptAsync(
        XamlRoot xamlRoot,
        string filePath,
        ImportedResourceType defaultType,
        ImportedResourcePlacement defaultPlacement,
        ActiveImportedResourcePlan? plan)
    {
        var dialog = new ExternalFileImportDialog(filePath, plan?.PlacementMode ?? defaultPlacement, defaultType)
        {
            XamlRoot = xamlRoot
        };

        return await dialog.ShowAsync() == ContentDialogResult.None ? null : dialog.Request;
    }
}
