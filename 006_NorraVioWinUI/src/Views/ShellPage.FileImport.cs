/*
 * Brings outside files and dragged context items into the shell's context, and also offers a
 * password prompt and a teaching-data database import. ImportExternalFilesAsync takes each
 * distinct path through a dialog, a placement fallback, the active context ids and
 * ResourceImportService. It then adds the result to a resolved target, optionally projects
 * activity material and processes the item. Drops either move an existing context item or turn
 * dropped files into items for a rubric or the workspace. Results are reported through
 * ContextManager.StatusText and the app status message service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    internal async Task ImportExternalFilesAsync(IReadOnlyList<string> filePaths, ContextAddTarget requestedTarget)
    {
        // Blank paths are dropped and duplicates removed case-insensitively, so "C:\a.txt" and
        // "c:\A.TXT" give one dialog, kept at the first one's position.
        var normalizedPaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedPaths.Count == 0)
        {
            // An existing status text is kept and reused as the info message; only an empty one is
            // replaced.
            if (string.IsNullOrWhiteSpace(ContextManager.StatusText))
            {
                ContextManager.StatusText = "No files were imported.";
            }

            App.Services.GetRequiredService<IAppStatusMessageService>().ShowInfo(
                ContextManager.StatusText,
                "context-import",
                sourceArea: "Shell");
            return;
        }

        var importedCount = 0;
        foreach (var filePath in normalizedPaths)
        {
            // Each file gets its own dialog, seeded with placement and resource-type defaults from
            // requestedTarget; XamlRoot ties the ContentDialog to this page's window.
            var dialog = new ExternalFileImportDialog(
                filePath,
                GetDefaultPlacement(requestedTarget),
                GetDefaultResourceType(requestedTarget))
            {
                XamlRoot = XamlRoot
            };

            ContentDialogResult result;
            // ShowAsync throws InvalidOperationException when another ContentDialog is already
            // open; the whole loop then ends, keeping files already imported but showing no
            // success message.
            try
            {
                result = await dialog.ShowAsync();
            }
            catch (InvalidOperationException)
            {
                ContextManager.StatusText = "Import dialog is unavailable right now.";
                return;
            }

            // Both Primary and Secondary go on to import; a dismissal skips the file and does not
            // count it.
            if (result is not (ContentDialogResult.Primary or ContentDialogResult.Secondary))
            {
                continue;
            }

            var request = dialog.Request;
            // The fallback runs before ImportAsync so the request is adjusted first; its warning
            // is shown only after the item is added.
            var placementFallbackWarning = ApplyUnavailablePlacementFallback(request);
            ApplyActiveContextIds(request);
            var importedResource = await ResourceImportService.ImportAsync(request);
            if (importedResource.Status == ImportedResourceStatus.Failed)
            {
                // A failed file shows its first warning, or a generic text, and the loop moves on
                // to the next path.
                ContextManager.StatusText = importedResource.Warnings.FirstOrDefault() ?? "The file could not be imported.";
                continue;
            }

            // The destination follows the placement returned by the import service, not the one
            // chosen in the dialog.
            var destinationTarget = ResolveTargetForPlacement(importedResource.Placement, requestedTarget);
            var importedItem = ContextManager.AddImportedResourceToTarget(importedResource, destinationTarget);
            // A null result means the item was not added, so projection, processing and counting
            // are all skipped.
            if (importedItem is null)
            {
                continue;
            }

            var projectionResult = ImportedActivityMaterialProjectionService.ProjectIfDetected(importedResource, request);
            if (projectionResult.MaterialCreated && projectionResult.ProjectedMaterial is not null)
            {
                ContextManager.AddProjectedMaterialToContext(
                    projectionResult.ProjectedMaterial,
                    "Structured imported activity material created.");
            }

            importedCount++;
            if (!string.IsNullOrWhiteSpace(placementFallbackWarning))
            {
                ContextManager.StatusText = placementFallbackWarning;
            }

            // Processing is awaited, so the next file's dialog opens only after this item is
            // processed.
            if (dialog.ProcessAfterImport && importedItem is not null)
            {
                await ContextPanel.ProcessImportedItemAsync(importedItem, "external-import");
            }
        }

        // Zero covers dismissed, failed and rejected files alike: one failed and one dismissed
        // file give "Import canceled.", replacing the failure warning.
        if (importedCount == 0)
        {
            ContextManager.StatusText = "Import canceled.";
            App.Services.GetRequiredService<IAppStatusMessageService>().ShowInfo(
                "Import canceled.",
                "context-import",
                sourceArea: "Shell");
            return;
        }

        // With three paths of which two were added, the success message is built from a count of
        // 2.
        App.Services.GetRequiredService<IAppStatusMessageService>().ShowSuccess(
            AppMessageVocabulary.ImportedFiles(importedCount),
            "context-import",
            sourceArea: "Shell");
    }

    /// <summary>
    /// As an async void handler it must finish its own work; Handled is set before the first await.
    /// Context item ids are checked before storage items, so a drag carrying both moves the item.
    /// </summary>
    private async void OnContextItemsDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var rubric = GetRubricFromDrop(e);

        if (HasContextItemId(e.DataView))
        {
            var contextItemId = await e.DataView.GetDataAsync(ContextItemIdDragFormat) as string;
            if (string.IsNullOrWhiteSpace(contextItemId))
            {
                ContextManager.StatusText = "This context item could not be moved.";
                return;
            }

            // Without a rubric under the drop point, the item goes to the default add target.
            var target = rubric is null
                ? ContextManager.GetDefaultAddTarget()
                : ContextManager.GetAddTargetForRubric(rubric.Key);
            // Nothing is moved unless the target reports that it is ready.
            if (!await EnsureContextDropTargetReadyAsync(target))
            {
                return;
            }

            ContextManager.MoveItemToTarget(contextItemId, target);
            return;
        }

        if (!HasStorageItems(e.DataView))
        {
            ContextManager.StatusText = "This drop type is not supported yet.";
            return;
        }

        var filePaths = await GetDroppedFilePathsAsync(e);
        if (filePaths.Count == 0)
        {
            ContextManager.StatusText = "This drop type is not supported yet.";
            return;
        }

        // Files dropped outside a rubric go to the workspace without a readiness check; rubric
        // drops become items for that target and are added together.
        if (rubric is null)
        {
            ContextManager.AddExternalFilesToWorkspace(filePaths);
            return;
        }

        var rubricTarget = ContextManager.GetAddTargetForRubric(rubric.Key);
        if (!await EnsureContextDropTargetReadyAsync(rubricTarget))
        {
            return;
        }

        var items = filePaths.Select(path => FileIntakeService.CreateContextItemFromFile(path, rubricTarget)).ToList();
        ContextManager.AddContextItemsToTarget(items, rubricTarget);
    }

    /// <summary>
    /// Shows a dialog with only a Cancel button and completes when it closes.
    /// </summary>
    private async Task ShowDestructiveDialogAsync(string title, string body)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = body,
            CloseButtonText = "Cancel"
        };

        await dialog.ShowAsync();
    }

    private async Task<string?> PromptForStudentVaultPasswordAsync()
    {
        var passwordBox = new PasswordBox
        {
            Header = "Transfer password",
            PlaceholderText = "Enter package password"
        };
        var dialog = new ContentDialog
        {
            Title = "Unlock Student Vault package",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Enter the password used when this Student Vault backup was exported.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    passwordBox
                }
            },
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        try
        {
            var result = await dialog.ShowAsync();
            // Continue returns the entered text, which may be empty; Cancel or any other close
            // returns null.
            return result == ContentDialogResult.Primary ? passwordBox.Password : null;
        }
        finally
        {
            // Clears the box after the value has been read, so the password does not stay in the
            // control.
            passwordBox.Password = string.Empty;
        }
    }

    private async void ImportTeachingDataPackageAsync()
    {
        // Any exception from picking or registering, including a rejected database, lands in the
        // catch below and shows the blocked message.
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".db");
            picker.FileTypeFilter.Add(".sqlite");
            picker.FileTypeFilter.Add(".sqlite3");
            // A desktop WinUI FileOpenPicker is bound to a window handle; without a current window
            // it is used unbound.
            if (App.CurrentWindow is not null)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentWindow));
            }

            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns without any message.
            if (file is null)
            {
                return;
            }

            var registered = App.Services.GetRequiredService<ITeachingDataTransferService>().RegisterImport(file.Path);
            await ShowTeachingDataMessageAsync("Teaching data imported", registered.SafeMessage);
        }
        catch
        {
            await ShowTeachingDataMessageAsync("Teaching data import blocked", "The selected file is not a usable NorraVio database. The active profile was not replaced.");
        }
    }
}
