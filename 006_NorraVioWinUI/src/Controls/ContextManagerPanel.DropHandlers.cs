/*
 * Handles drag-and-drop onto the panel's context sections and rubric item lists, and shows the
 * dialogs the panel uses around moves and imports. Each drop handler resolves a section or rubric
 * and asks the view model for an add target. It then moves an existing context item when the drag
 * carries an item id, imports dropped files when it carries storage items, and otherwise only sets
 * status text. Both changing paths wait for EnsureDropTargetReadyAsync before touching the view
 * model. The dialog helpers return without showing anything when the control has no XamlRoot.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    private async void ContextSectionView_Drop(object sender, DragEventArgs e)
    {
        // Set before the first await, because routed-event handling is settled once the handler
        // yields control back to the caller.
        e.Handled = true;
        // The drop data is tried first and the sender control second; null from both means nothing
        // identifies a section here.
        var section = GetSectionFromDrop(e) ?? GetSectionFromSender(sender);
        if (section is null)
        {
            ViewModel.StatusText = "This drop target is not available.";
            return;
        }

        // The target is resolved once, before the data type is inspected, so the move branch and
        // the import branch use the same target.
        var target = ViewModel.GetAddTargetForSection(section.Key);
        // The item id is checked before storage items, so a drag carrying both is treated as a
        // move, not an import.
        if (HasContextItemId(e.DataView))
        {
            // The pattern rejects a missing value, a payload that is not a string, and empty or
            // whitespace-only text with the same message.
            if (await e.DataView.GetDataAsync(ContextItemIdDragFormat) is not string contextItemId || string.IsNullOrWhiteSpace(contextItemId))
            {
                ViewModel.StatusText = "This context item could not be moved.";
                return;
            }

            // A false result aborts the move; no status text is set here in that case.
            if (!await EnsureDropTargetReadyAsync(target))
            {
                return;
            }

            ViewModel.MoveItemToTarget(contextItemId, target);
            return;
        }

        if (HasStorageItems(e.DataView))
        {
            var filePaths = await GetDroppedFilePathsAsync(e);
            // An empty list gets the same message as an unrecognised drag, so the user sees no
            // difference between the two cases.
            if (filePaths.Count == 0)
            {
                ViewModel.StatusText = "This drop type is not supported yet.";
                return;
            }

            if (!await EnsureDropTargetReadyAsync(target))
            {
                return;
            }

            await ImportFilePathsToTargetAsync(filePaths, target);
            return;
        }

        ViewModel.StatusText = "This drop type is not supported yet.";
    }

    /// <summary>
    /// Follows the same order of checks as the section drop handler; only the lookup of the drop
    /// target and its add target differs.
    /// </summary>
    private async void ContextItemsView_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var rubric = GetRubricFromDrop(e) ?? GetRubricFromSender(sender);
        if (rubric is null)
        {
            ViewModel.StatusText = "This drop target is not available.";
            return;
        }

        var target = ViewModel.GetAddTargetForRubric(rubric.Key);
        if (HasContextItemId(e.DataView))
        {
            if (await e.DataView.GetDataAsync(ContextItemIdDragFormat) is not string contextItemId || string.IsNullOrWhiteSpace(contextItemId))
            {
                ViewModel.StatusText = "This context item could not be moved.";
                return;
            }

            if (!await EnsureDropTargetReadyAsync(target))
            {
                return;
            }

            ViewModel.MoveItemToTarget(contextItemId, target);
            return;
        }

        if (HasStorageItems(e.DataView))
        {
            var filePaths = await GetDroppedFilePathsAsync(e);
            if (filePaths.Count == 0)
            {
                ViewModel.StatusText = "This drop type is not supported yet.";
                return;
            }

            if (!await EnsureDropTargetReadyAsync(target))
            {
                return;
            }

            await ImportFilePathsToTargetAsync(filePaths, target);
            return;
        }

        ViewModel.StatusText = "This drop type is not supported yet.";
    }

    private async Task ShowAudioProcessingRequiredAsync(string message, ContextItem item)
    {
        // The status is set before the XamlRoot check, so the message stays visible even when no
        // dialog can be shown.
        ViewModel.StatusText = message;
        _ = ContextItemMediaKindResolver.GetSafeExtension(item);
        if (XamlRoot is null)
        {
            return;
        }

        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Audio processing unavailable",
            Content = message,
            CloseButtonText = "OK"
        }.ShowAsync();
    }

    private async Task ShowImportReviewAsync(ImportedResource resource, ImportedActivityMaterialProjectionResult? projectionResult)
    {
        if (XamlRoot is null)
        {
            return;
        }

        // The storage target is derived from the resource itself and is only displayed in the
        // review; nothing is routed from this dialog.
        var target = ImportedResourceStorageRouter.GetStorageTarget(resource);
        var content = new StackPanel { Spacing = 8, MinWidth = 460 };
        content.Children.Add(CreateReviewLine("Title", resource.Title));
        content.Children.Add(CreateReviewLine("Original file name", resource.OriginalFileName));
        content.Children.Add(CreateReviewLine("Document type", FormatType(resource.Type)));
        content.Children.Add(CreateReviewLine("Placement", FormatPlacement(resource.Placement)));
        content.Children.Add(CreateReviewLine("Status", resource.Status.ToString()));
        // Text previews are added only for non-blank text, so a resource with neither extracted
        // nor transcript text shows only the summary lines.
        if (!string.IsNullOrWhiteSpace(resource.ExtractedText))
        {
            content.Children.Add(new TextBlock { Text = "Text preview", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            content.Children.Add(new ScrollViewer
            {
                MaxHeight = 140,
                Content = new TextBlock { Text = CreateReviewPreview(resource.ExtractedText), TextWrapping = TextWrapping.Wrap }
            });
        }

        if (!string.IsNullOrWhiteSpace(resource.TranscriptText))
        {
            content.Children.Add(new TextBlock { Text = "AI-generated transcript preview", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            content.Children.Add(new ScrollViewer
            {
                MaxHeight = 140,
                Content = new TextBlock { Text = CreateReviewPreview(resource.TranscriptText), TextWrapping = TextWrapping.Wrap }
            });
        }

        if (resource.Warnings.Count > 0)
        {
            content.Children.Add(CreateReviewLine("Warnings", string.Join(" ", resource.Warnings)));
        }

        AddProjectionReview(content, projectionResult);
        // Any target other than EncryptedStudentStorage is shown as standard teacher storage.
        content.Children.Add(CreateReviewLine("Storage target", target == ImportedResourceStorageTarget.EncryptedStudentStorage ? "Encrypted student storage" : "Standard teacher storage"));

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Import review",
            Content = content,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close
        };
        // ShowAsync throws InvalidOperationException when another ContentDialog is already open in
        // the same XamlRoot. The import has already finished by then, so only the status text
        // reports that the review was skipped.
        try
        {
            await dialog.ShowAsync();
        }
        catch (InvalidOperationException)
        {
            ViewModel.StatusText = "Import completed; review dialog is unavailable right now.";
        }
    }

    /// <summary>
    /// Shows the title and body with a single Cancel button; the dialog result is not returned, so
    /// callers only wait for the dialog to close.
    /// </summary>
    private async Task ConfirmAsync(string title, string body)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = body,
            CloseButtonText = "Cancel"
        };
        await dialog.ShowAsync();
    }
}
