/*
 * Shows the modal dialogs for this panel's import and confirmation actions. The import handlers
 * get an add target and show an import dialog seeded with that target's default placement. On
 * success they add the resource at the target that ResolveTargetForPlacement returns for the
 * chosen placement. Each Confirm method returns a bool that tells its caller whether to go ahead.
 * When XamlRoot is null, no dialog is shown and each method returns a fixed answer. An
 * InvalidOperationException from ShowAsync is caught, and a message is written to
 * ViewModel.StatusText.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using WinRT;
using WinRT.Interop;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
private async void ImportResourceButtonClicked(object sender, RoutedEventArgs e)
{
// The target is read once here, so the same value seeds the dialog's default placement and later
// serves as the fallback for resolving the placement.
var target = ViewModel.GetDefaultAddTarget();
var dialog = new WebsiteImportDialog(WebSourceImportWorkflow, GetDefaultPlacement(target))
{
XamlRoot = XamlRoot
};

// Cancelling the dialog, or accepting it without a resource, leaves the view model unchanged.
if (await dialog.ShowAsync() != ContentDialogResult.Primary || dialog.Resource is null)
{
return;
}

ImportedResource resource = dialog.Resource;
ViewModel.AddImportedResourceToTarget(resource, ResolveTargetForPlacement(resource.Placement, target));
ViewModel.StatusText = "Website added as a locally saved source.";
}

/// <summary>
/// scannerLaunched only selects the wording. A true result means the caller should go on to let the
/// user pick the scanned image or PDF.
/// </summary>
private async Task<bool> ConfirmScannedFileSelectionAsync(bool scannerLaunched)
{
// Without a XamlRoot the method still returns true, so file selection goes ahead. A hint is shown
// only when no scanner app was opened.
if (XamlRoot is null)
{
if (!scannerLaunched)
{
ViewModel.StatusText = "No scanner application could be opened. You can scan with your usual scanner software and then choose the scanned image or PDF.";
}

return true;
}

var dialog = new ContentDialog()
{
XamlRoot = XamlRoot,
Title = scannerLaunched ? "Choose scanned file" : "Scanner app unavailable",
Content = scannerLaunched
? "After scanning, choose the created scan image or PDF."
: "No scanner application could be opened. You can scan with your usual scanner software and then choose the scanned image or PDF.",
PrimaryButtonText = "Choose scanned file...",
CloseButtonText = "Cancel",
DefaultButton = ContentDialogButton.Primary,
};

try
{
return await dialog.ShowAsync() == ContentDialogResult.Primary;
}
catch (InvalidOperationException)
{
ViewModel.StatusText = scannerLaunched
? "After scanning, choose the created scan image or PDF."
: "No scanner application could be opened. Choose the scanned image or PDF.";
return true;
}
}

private async Task<bool> ConfirmTranscriptReplacementAsync()
{
// Without a XamlRoot, reprocessing is refused rather than assumed.
if (XamlRoot is null)
{
return false;
}

// Only the status "EditedAccepted" selects the message about keeping manual edits in metadata
// history. Any other status, including one read from a null selected item, gets the generic review
// message.
var reviewStatus = ContextTranscriptReviewMetadata.GetReviewStatus(ViewModel.SelectedItem?.MetadataJson, ViewModel.SelectedItem?.TranscriptText);
var confirmation = new ContentDialog()
{
XamlRoot = XamlRoot,
Title = "Teacher-reviewed transcript",
Content = reviewStatus == "EditedAccepted"
? "This transcript has manual edits. Reprocessing will create a new AI transcript and keep your edited version in metadata history.\n\nDo you want to continue?"
: "This item has a reviewed transcript. Reprocessing will create a new AI transcript and mark it for review again.\n\nDo you want to continue?",
PrimaryButtonText = "Reprocess",
CloseButtonText = "Cancel",
DefaultButton = ContentDialogButton.Primary,
};

try
{
return await confirmation.ShowAsync() == ContentDialogResult.Primary;
}
catch (InvalidOperationException)
{
ViewModel.StatusText = "Reprocess confirmation is unavailable right now.";
return false;
}
}

private async Task<bool> ConfirmDeletionAsync()
{
if (!ViewModel.CanDeleteSelectedItem)
{
ViewModel.StatusText = "Select an item first.";
return false;
}

// Without a XamlRoot, deletion goes ahead with no confirmation.
if (XamlRoot is null)
{
return true;
}

bool isWorkspaceItem = ViewModel.SelectedItem?.ScopeKind == ContextScopeKind.Workspace;
// DefaultButton is Close, so pressing Enter cancels the deletion instead of confirming it.
var dialog = new ContentDialog()
{
XamlRoot = XamlRoot,
Title = isWorkspaceItem ? "Delete item" : "Delete stored item",
Content = isWorkspaceItem ? "Delete this Workspace context item?" : "Delete this stored context item?",
PrimaryButtonText = "Delete",
CloseButtonText = "Cancel",
DefaultButton = ContentDialogButton.Close,
};

try
{
return await dialog.ShowAsync() == ContentDialogResult.Primary;
}
catch (InvalidOperationException)
{
// A failed ShowAsync keeps the item, since no confirmation could be shown.
ViewModel.StatusText = "Delete confirmation is unavailable right now.";
return false;
}
}

private async Task<bool> ConfirmDiscardDraftAsync(SessionDraftItem draft)
{
if (XamlRoot is null)
{
// As with deletion, a missing XamlRoot lets the draft be discarded without asking.
return true;
}

var dialog = new ContentDialog()
{
XamlRoot = XamlRoot,
Title = "Discard this draft?",
Content = $"Discard \"{draft.DisplayTitle}\"? Saved products will not be deleted.",
PrimaryButtonText = "Discard",
CloseButtonText = "Cancel",
DefaultButton = ContentDialogButton.Close,
};

try
{
return await dialog.ShowAsync() == ContentDialogResult.Primary;
}
catch (InvalidOperationException)
{
ViewModel.StatusText = "Discard confirmation is unavailable right now.";
return false;
}
}

private async void SectionAdd_Click(object sender, RoutedEventArgs e)
{
// The section comes from the sender's command parameter. If it doesn't resolve to a
// ContextSectionViewModel, the click does nothing.
if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
{
return;
}

var target = ViewModel.GetAddTargetForSection(section.Key);
// The import dialog opens only after the section's target reports that it is ready.
if (!await EnsureDropTargetReadyAsync(target))
{
return;
}

var dialog = new WebsiteImportDialog(WebSourceImportWorkflow, GetDefaultPlacement(target))
{
XamlRoot = XamlRoot
};

// Unlike ImportResourceButtonClicked, a successful import here sets no status text.
if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Resource is not null)
{
ViewModel.AddImportedResourceToTarget(dialog.Resource, ResolveTargetForPlacement(dialog.Resource.Placement, target));
}
}

/// <summary>
/// Follows the website import flow, but the dialog also gets the Wikimedia Commons services.
/// </summary>
private async Task OpenWikipediaArticleImportAsync(ContextAddTarget target)
{
var dialog = new WikipediaArticleImportDialog(WikipediaArticleService, GetDefaultPlacement(target), WikimediaCommonsService, WikimediaCommonsDownloadService)
{
XamlRoot = XamlRoot,
};

if (await dialog.ShowAsync() != ContentDialogResult.Primary || dialog.Resource is null)
{
return;
}

ViewModel.AddImportedResourceToTarget(dialog.Resource, ResolveTargetForPlacement(dialog.Resource.Placement, target));
}
}
