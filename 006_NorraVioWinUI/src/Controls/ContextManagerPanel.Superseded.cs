/*
 * Moves dropped or chosen files into the Context Manager and gates audio work on speech readiness.
 * Dropped files become distinct existing paths. The drop target is settled once for the whole
 * batch, and then each path is imported on its own. Import review, rename, draft discard and the
 * speech check use ContentDialogs rooted at the panel's XamlRoot. Every step reports through
 * ViewModel.StatusText, so a later write overwrites an earlier one and the user sees only the last
 * message. The speech check first tries to mark ready files verified, then may start automatic
 * setup, and otherwise shows a blocking dialog that lists the reasons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views.Windows;
using System.Globalization;
using System.Net.Http;
using Microsoft.UI.Xaml.Controls.Primitives;
using NorraVio.WinUI;
using Windows.UI.Text;
using ModelContextType = NorraVio.WinUI.Models.ContextType;
using ModelContextScopeKind = NorraVio.WinUI.Models.ContextScopeKind;
using ModelContextProcessingState = NorraVio.WinUI.Models.ContextProcessingState;
using UiColor = Windows.UI.Color;
using UiBrush = Microsoft.UI.Xaml.Media.Brush;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Services.DiskUsage;
using ContextAttachmentKind = NorraVio.Domain.Context.ContextAttachmentKind;
using ContextResourceResolverService = NorraVio.Application.Context.ContextResourceResolverService;
using ResolvedContextResource = NorraVio.Domain.Context.ResolvedContextResource;
using DiskUsageOperationRequest = NorraVio.WinUI.Services.DiskUsage.DiskUsageOperationRequest;
using DiskUsageOperationResult = NorraVio.WinUI.Services.DiskUsage.DiskUsageOperationResult;
using DiskUsageOperationType = NorraVio.WinUI.Services.DiskUsage.DiskUsageOperationType;
using WinRT.Interop;

namespace NorraVio.WinUI.Controls;

/// <summary>
/// Second copies of members the panel holds elsewhere (dropped file paths, file import and
/// processing, drop target checks, import review, rename, draft discard) and the speech pipeline
/// check written against a preflight service the app does not have, from the first commit; kept out
/// of the build.
/// </summary>
public sealed partial class ContextManagerPanel
{
    /// <summary>
    /// Always returns a list and never null: it is empty when the data has no storage items or when
    /// reading them fails.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetDroppedFilePathsAsync(DragEventArgs e)
    {
        var paths = new List<string>();
        DataPackageView dataView = e.DataView;
        if (!HasStorageItems(dataView))
        {
            return paths;
        }

        IReadOnlyList<IStorageItem> storageItems;
        try
        {
            // Reading the items can throw. The bare catch below turns any such failure into an
            // empty result, exactly as if nothing had been dropped.
            storageItems = await dataView.GetStorageItemsAsync();
        }
        catch
        {
            return paths;
        }

        foreach (IStorageItem item in storageItems)
        {
            if (item is StorageFile file && !string.IsNullOrWhiteSpace(file.Path))
            {
                paths.Add(file.Path);
                continue;
            }

            if (item is StorageFolder folder && !string.IsNullOrWhiteSpace(folder.Path))
            {
                paths.Add(folder.Path);
            }
        }

        // Keeps only paths for which File.Exists is true, then removes case-insensitive
        // duplicates, so "C:\A.txt" and "c:\a.txt" give one entry.
        return paths
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// An empty list sets a status and returns before any dialog opens. Otherwise the target is
    /// checked once, and then each file goes through ResourceImportService in order. A failed file
    /// only sets a status and does not stop the loop. For example, with three files where the
    /// second fails, the status reads "Imported 1 of 3", then the failure warning, and finally
    /// "Imported 2 of 3 selected files."
    /// </summary>
    private async Task ImportFilePathsToTargetAsync(IReadOnlyList<string> filePaths, ContextAddTarget requestedTarget)
    {
        if (filePaths.Count == 0)
        {
            ViewModel.StatusText = "No file selected.";
            return;
        }

        // A false result cancels the whole batch before any file is imported.
        if (!await EnsureDropTargetReadyAsync(requestedTarget))
        {
            ViewModel.StatusText = "Import canceled until this context item has a class, section, or lesson home.";
            return;
        }

        int importedCount = 0;
        foreach (string path in filePaths)
        {
            var request = new ImportedResourceRequest
            {
                FilePath = path,
                Type = ImportedResourceType.Source,
                Placement = GetDefaultPlacement(requestedTarget),
                Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
                IncludeMediaAssets = true
            };
            // A non-blank fallback message replaces this file's success text in the status below.
            string? fallbackMessage = ApplyUnavailablePlacementFallback(request);
            ApplyActiveContextIds(request);

            ImportedResource imported = await ResourceImportService.ImportAsync(request);
            if (imported.Status == ImportedResourceStatus.Failed)
            {
                // Shows the import's first warning, or a generic "could not be imported" line when
                // there are no warnings.
                ViewModel.StatusText = imported.Warnings.FirstOrDefault() ?? Path.GetFileName(path) + " could not be imported.";
                continue;
            }

            // The import service reports its own placement, which may differ from the one
            // requested, so the target is worked out again from the result.
            ContextAddTarget resultTarget = ResolveTargetForPlacement(imported.Placement, requestedTarget);
            ViewModel.AddImportedResourceToTarget(imported, resultTarget);
            importedCount++;
            ViewModel.StatusText = string.IsNullOrWhiteSpace(fallbackMessage)
                ? (filePaths.Count == 1 ? "Imported " + Path.GetFileName(path) + "." : "Imported " + importedCount + " of " + filePaths.Count + " selected files.")
                : fallbackMessage;
        }

        // If every file failed, this line replaces the last per-file warning.
        if (importedCount == 0)
        {
            ViewModel.StatusText = "No files were imported.";
        }
    }

    /// <summary>
    /// Returns true for a created or opened container and sets a status naming it. Returns false
    /// only on Canceled. Any other choice kind also returns true, but without a status.
    /// </summary>
    private async Task<bool> EnsureSequenceDropTargetReadyAsync()
    {
        ContextContainerChoice choice = await ActiveTeachingContextService.ChooseSequenceForClassImportAsync(XamlRoot);
        if (choice.ChoiceKind == ContextContainerChoiceKind.Created || choice.ChoiceKind == ContextContainerChoiceKind.OpenedExisting)
        {
            ViewModel.StatusText = "Imported into " + choice.DisplayName + ".";
            return true;
        }

        // Only an explicit cancel blocks the import. Every choice kind not handled above lets it
        // go ahead.
        return choice.ChoiceKind != ContextContainerChoiceKind.Canceled;
    }

    private async Task<bool> EnsureLessonDropTargetReadyAsync()
    {
        ContextContainerChoice choice = await ActiveTeachingContextService.ChooseLessonForLessonImportAsync(XamlRoot);
        if (choice.ChoiceKind == ContextContainerChoiceKind.Created || choice.ChoiceKind == ContextContainerChoiceKind.OpenedExisting)
        {
            ViewModel.StatusText = "Imported into " + choice.DisplayName + ".";
            return true;
        }

        return choice.ChoiceKind != ContextContainerChoiceKind.Canceled;
    }

    /// <summary>
    /// The resource is already imported when this dialog opens. Cancel only skips confirmation and
    /// still reports the resource as imported. Confirm calls ConfirmImportedResourceAsync, and the
    /// status then shows either the auto-categorized type and placement or the returned error.
    /// </summary>
    private async Task ShowImportReviewAsync(
        ImportedResource resource,
        ImportedActivityMaterialProjectionResult projectionResult)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(CreateReviewLine("Resource", resource.DisplayName));
        content.Children.Add(CreateReviewLine("Type", FormatType(resource.ResourceType)));
        content.Children.Add(CreateReviewLine("Placement", FormatPlacement(resource.Placement)));
        AddProjectionReview(content, projectionResult);

        var dialog = new ContentDialog
        {
            Title = "Import completed",
            Content = content,
            PrimaryButtonText = "Confirm import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ViewModel.StatusText = $"{AppLanguageService.Current.T("ContextManager.Status.Imported")} {resource.DisplayName}.";
            return;
        }

        var confirmation = await ViewModel.ConfirmImportedResourceAsync(resource, true);
        // If confirmation fails and gives no error message, a fixed text is shown instead.
        ViewModel.StatusText = confirmation.Success
            ? $"Imported {resource.DisplayName}. Auto-categorized: {FormatType(resource.ResourceType)} / {FormatPlacement(resource.Placement)}."
            : confirmation.ErrorMessage ?? "Imported, but the sidecar analysis did not complete.";
    }

    /// <summary>
    /// With no selected item it sets the localized status stored under that key and does not call
    /// the rename.
    /// </summary>
    private async void RenameContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = ViewModel.SelectedItem;
        if (selectedItem is null)
        {
            ViewModel.StatusText = AppLanguageService.Current.T("ContextManager.Status.SelectImageFirst");
            return;
        }

        await ViewModel.RenameSelectedItemAsync();
    }

    /// <summary>
    /// The default button is Close, so pressing Enter keeps the draft. Only the Discard button
    /// returns true.
    /// </summary>
    private async Task<bool> ConfirmDiscardDraftAsync(SessionDraftItem draft)
    {
        var dialog = new ContentDialog
        {
            Title = "Discard draft?",
            Content = $"Discard \"{draft.DisplayName}\"? This removes the draft item from Context Management.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns true only when the preflight is ready and the files can be marked verified, or when
    /// automatic setup ends ready. Every other path shows the open-failure dialog and returns
    /// false. Reasons come from the blocking issues; when none are given, the single Reason is
    /// used.
    /// </summary>
    private async Task<bool> EnsureSpeechPipelineVerifiedAsync(ContextItem item)
    {
        var preflight = App.SpeechPipelinePreflightService.Check();
        if (preflight.IsReady)
        {
            if (App.SpeechPipelinePreflightService.MarkConfiguredFilesVerified())
            {
                return true;
            }

            // Turns a ready-but-unmarkable result into a setup-needed one. Its reason contains
            // neither trigger phrase, so automatic setup does not start for this case unless
            // blocking issues give other reasons.
            preflight = preflight with
            {
                SetupNeeded = true,
                Reason = "Speech files could not be marked ready. Open settings and select local files."
            };
        }

        var blockingReasons = preflight.BlockingIssues
            .Select(issue => issue.Reason)
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .ToList();
        if (blockingReasons.Count == 0 &&
            !string.IsNullOrWhiteSpace(preflight.Reason))
        {
            blockingReasons.Add(preflight.Reason);
        }

        // Setup starts only if every reason mentions "not configured" or "file is missing". All is
        // true on an empty list, so a setup-needed result with no reasons at all also starts it.
        var autoSetupStarted = preflight.SetupNeeded &&
                               blockingReasons.All(reason =>
                                   reason.Contains("not configured", StringComparison.OrdinalIgnoreCase) ||
                                   reason.Contains("file is missing", StringComparison.OrdinalIgnoreCase));
        try
        {
            if (autoSetupStarted)
            {
                ViewModel.StatusText = "Opening Settings so you can browse to the required Whisper runtime.";
                var setupResult = await App.SpeechPipelinePreflightService.EnsureReadyAsync();
                if (setupResult.IsReady)
                {
                    return true;
                }

                // After a setup that did not end ready, the reasons shown are the ones from the
                // setup result and no longer the preflight ones.
                blockingReasons = setupResult.BlockingIssues
                    .Select(issue => issue.Reason)
                    .Where(reason => !string.IsNullOrWhiteSpace(reason))
                    .ToList();
                if (blockingReasons.Count == 0 &&
                    !string.IsNullOrWhiteSpace(setupResult.Reason))
                {
                    blockingReasons.Add(setupResult.Reason);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed setup sets a status that matches the exception type, and the dialog shows
            // the exception message plus a settings hint.
            ViewModel.StatusText = DescribeAutomaticSpeechSetupFailure(ex);
            blockingReasons =
            [
                ex.Message,
                "Open Settings to configure the runtime, then try again."
            ];
        }

        // With no reasons at all a default settings hint is shown. Otherwise the reasons are
        // joined with a blank line between each pair.
        var reasons = blockingReasons.Count == 0
            ? "Open Settings to configure your whisper.cpp executable and model file."
            : string.Join(Environment.NewLine + Environment.NewLine, blockingReasons);

        await ShowAudioProcessingOpenFailureAsync(
            $"Audio transcription is not ready yet.{Environment.NewLine}{Environment.NewLine}{reasons}{Environment.NewLine}{Environment.NewLine}Readiness is checked again after you update Settings.",
            item,
            "SpeechReadinessGate",
            null,
            true);
        return false;
    }

    /// <summary>
    /// Maps the exception type to user text. File and directory not found share one message, and
    /// any unlisted type gets the generic runtime message.
    /// </summary>
    private static string DescribeAutomaticSpeechSetupFailure(Exception exception)
    {
        return exception switch
        {
            FileNotFoundException or DirectoryNotFoundException => "Files not found on this computer. Select the whisper.cpp executable and model file in Settings.",
            HttpRequestException => "Network error. The required speech files could not be reached. Open settings and select local files.",
            UnauthorizedAccessException => "Files are not accessible on this computer. Check the file permissions or select different local files in Settings.",
            _ => "The local Whisper runtime could not be configured or verified. Open Settings and select a whisper.cpp executable and speech model."
        };
    }
}
