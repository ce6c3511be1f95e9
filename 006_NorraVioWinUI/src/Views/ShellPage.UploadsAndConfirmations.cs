/*
 * ShellPage handlers import a website or Wikipedia article into the Context Manager, check for
 * application updates, and ask the user to confirm a deletion or a Student Vault import. Both
 * import handlers read the default add target before the dialog opens. After a confirmed dialog,
 * they pass the resource's chosen placement and that earlier target to ResolveTargetForPlacement
 * to pick the destination. The confirmation methods return false or null on cancel, so callers can
 * go ahead only after an explicit confirmation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    private async void OnUploadWebsiteClicked(object sender, RoutedEventArgs e)
    {
        // The target is read before the dialog is awaited. It serves both for the dialog's initial
        // placement and as the fallback passed to ResolveTargetForPlacement.
        var target = ContextManager.GetDefaultAddTarget();
        var defaultPlacement = GetDefaultPlacement(target);

        var dialog = new WebsiteImportDialog(WebSourceImportWorkflow, defaultPlacement)
        {
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        // A primary result with a null Resource adds nothing, and the status text stays as it was.
        if (result == ContentDialogResult.Primary && dialog.Resource is not null)
        {
            var destinationTarget = ResolveTargetForPlacement(dialog.Resource.Placement, target);
            ContextManager.AddImportedResourceToTarget(dialog.Resource, destinationTarget);
            ContextManager.StatusText = "Website added as a locally saved source.";
        }
    }

    private async void OnUploadWikipediaClicked(object sender, RoutedEventArgs e)
    {
        var target = ContextManager.GetDefaultAddTarget();
        // Unlike the website dialog, this one always starts with Workspace placement rather than
        // one derived from the target.
        var dialog = new WikipediaArticleImportDialog(WikipediaArticleService, ImportedResourcePlacement.Workspace, null, null)
        {
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && dialog.Resource is not null)
        {
            var destinationTarget = ResolveTargetForPlacement(dialog.Resource.Placement, target);
            ContextManager.AddImportedResourceToTarget(dialog.Resource, destinationTarget);
        }
    }

    private async void OnCheckApplicationUpdatesClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var updates = App.Services.GetRequiredService<IApplicationUpdateService>();
            // The check is requested for the "Stable" channel. The title changes only when the
            // projected download state is UpdateAvailable.
            var result = await updates.CheckAsync("Stable");
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = result.Projection.DownloadState == Models.Startup.ApplicationUpdateState.UpdateAvailable ? "Application update available" : "Application updates",
                Content = result.SafeMessage ?? "The update check completed.",
                CloseButtonText = "Close"
            };
            // The dialog gets a primary button only when there is a URI to open. Otherwise only
            // Close can be pressed.
            if (result.UserActionUri is not null) dialog.PrimaryButtonText = "Open update provider";
            // The URI is checked again so the launch call never gets null.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && result.UserActionUri is not null)
            {
                await global::Windows.System.Launcher.LaunchUriAsync(result.UserActionUri);
            }
        }
        catch
        {
            // Any exception from service lookup, the check, the dialog or the launch ends here and
            // is reported only as a warning.
            App.Services.GetRequiredService<IAppStatusMessageService>().ShowWarning("Application updates could not be checked. Model and runtime setup was not changed.");
        }
    }

    private async Task<bool> ConfirmDeleteSelectedItemAsync()
    {
        // When deletion is not allowed, this returns false without showing a dialog.
        if (!ContextManager.CanDeleteSelectedItem) return false;
        // DefaultButton is Close, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete selected item",
            Content = "Delete this selected Context Manager item? Eject removes it from the current view without using the delete action.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task<(bool ReplacesExistingData, bool IsDivergentVault, bool ExportedFirst)?> ConfirmStudentVaultImportAsync(StudentVaultImportPreviewResult preview)
    {
        var studentCount = 0;
        // studentCount stays 0 when Summary is null or has no "StudentProfile" entry.
        if (preview.Summary is { } summary && summary.PayloadTypeCounts.TryGetValue("StudentProfile", out var count))
        {
            studentCount = count;
        }

        // A destination status starting with "Empty", in any letter case, means there is nothing
        // to replace. Both checkboxes are then collapsed and not required.
        var replacesExistingData = !preview.DestinationStatus.StartsWith("Empty", StringComparison.OrdinalIgnoreCase);
        var exportedCheck = new CheckBox
        {
            Content = "I exported and verified the current Vault first.",
            Visibility = replacesExistingData ? Visibility.Visible : Visibility.Collapsed
        };
        var replaceCheck = new CheckBox
        {
            Content = "I understand that importing replaces the current protected data.",
            Visibility = exportedCheck.Visibility
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Backup date: {preview.PackageDateUtc.LocalDateTime:g}\nStudents: {studentCount}\nProtected records: {preview.Summary?.RecordCount ?? 0}\nTeaching database: {preview.BindingStatus}\nDestination: {preview.DestinationStatus}\n\n{preview.Message}",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(exportedCheck);
        panel.Children.Add(replaceCheck);

        var dialog = new ContentDialog
        {
            Title = "Choose Student Vault backup",
            Content = panel,
            PrimaryButtonText = "Import and rekey",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;

        // When data would be replaced, both boxes must be ticked. Otherwise a message is shown and
        // null is returned, just as on cancel.
        if (replacesExistingData && !(exportedCheck.IsChecked == true && replaceCheck.IsChecked == true))
        {
            await ShowStudentVaultMessageAsync("Confirmation required", "Export and verify the current Vault first, then confirm replacement.");
            return null;
        }

        // ExportedFirst is reported as true when nothing is replaced. For example, an empty
        // destination with code "StudentVaultTransfer.DivergentVault" gives (false, true, true).
        return (
            replacesExistingData,
            preview.Code == "StudentVaultTransfer.DivergentVault",
            replacesExistingData ? exportedCheck.IsChecked == true : true);
    }
}
