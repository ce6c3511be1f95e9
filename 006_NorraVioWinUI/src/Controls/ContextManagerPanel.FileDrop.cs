/*
 * Handles drops onto the context manager panel, imports files through a per-file dialog, and
 * starts processing for a selected image or material. A drop carries either a context item id or
 * storage items. An id is moved to the target of the section under the pointer, or turned into a
 * material on the materials section. Storage items are reduced to file paths, and each path gets
 * its own import dialog, import call, add to the view model, optional structured projection and
 * optional processing. Results are reported through ViewModel.StatusText, which later steps
 * overwrite, so the user sees the last message written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using NorraVio.Domain;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views;
using NorraVio.WinUI.Views.Windows;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using WinUIInput = Microsoft.UI.Input;

namespace NorraVio.WinUI.Controls;

using Microsoft.UI.Xaml.Input;

    public sealed partial class ContextManagerPanel : UserControl
    {
        /// <summary>
        /// Keeps only StorageFile entries, so dropped folders are ignored, then drops blank paths
        /// and removes duplicates without regard to case. Any exception while reading the drop data
        /// yields an empty list, which the drop handler reports as an unsupported drop type.
        /// Example: "A.txt", "a.txt" and a folder give a single path.
        /// </summary>
        private static async Task<IReadOnlyList<string>> GetDroppedFilePathsAsync(DragEventArgs e)
        {
            try
            {
                IReadOnlyList<IStorageItem> storageItems = await e.DataView.GetStorageItemsAsync();
                return storageItems
                    .OfType<StorageFile>()
                    .Select(file => file.Path)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        private async Task ImportFilePathsToTargetAsync(
            IReadOnlyList<string> filePaths,
            ContextAddTarget? requestedTarget)
        {
            // Filtering is repeated so the method holds for any list passed in; without it, paths
            // differing only in case would open two dialogs.
            List<string> importablePaths = filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (importablePaths.Count == 0)
            {
                ViewModel.StatusText = "No file selected.";
                return;
            }

            // Counts only files that were imported and added to a target; the final status check
            // at the end reads it.
            int imported = 0;

            foreach (string filePath in importablePaths)
            {
                // Files are handled one at a time, each dialog awaited before the next, and the
                // dialog defaults come from the requested target.
                ExternalFileImportDialog dialog = new(
                    filePath,
                    GetDefaultPlacement(requestedTarget),
                    GetDefaultResourceType(requestedTarget));

                // A ContentDialog in a WinUI desktop app needs its XamlRoot set before ShowAsync.
                dialog.XamlRoot = XamlRoot;

                ContentDialogResult result;

                try
                {
                    // WinUI allows one open ContentDialog at a time and throws
                    // InvalidOperationException otherwise; in that case the whole batch stops and
                    // the remaining files are left unimported.
                    result = await dialog.ShowAsync();
                }
                catch (InvalidOperationException)
                {
                    ViewModel.StatusText = "Import dialog is unavailable right now.";
                    return;
                }

                // Primary and Secondary both accept the import; closing the dialog skips only this
                // file.
                if (result != ContentDialogResult.Primary && result != ContentDialogResult.Secondary)
                {
                    continue;
                }

                ImportedResourceRequest request = dialog.Request;
                // Both helpers change the request before ImportAsync reads it; the fallback
                // message is held back and shown only if this file is added.
                string? fallbackMessage = ApplyUnavailablePlacementFallback(request);
                ApplyActiveContextIds(request);

                ImportedResource resource = await ResourceImportService.ImportAsync(request);

                // A failed import shows its first warning and moves on, so a later file can
                // overwrite that message.
                if (resource.Status == ImportedResourceStatus.Failed)
                {
                    ViewModel.StatusText = resource.Warnings.FirstOrDefault()
                                           ?? "The file could not be imported.";
                    continue;
                }

                // The target follows the placement the import actually produced, which may differ
                // from the requested target.
                var targetToUse = ResolveTargetForPlacement(resource.Placement, requestedTarget);
                var addedItem = ViewModel.AddImportedResourceToTarget(resource, targetToUse);

                if (addedItem is null)
                {
                    continue;
                }

                // Projection runs only for an item that was added, and material is added to the
                // context only when it was created and returned.
                ImportedActivityMaterialProjectionResult structuredProjection = ImportedActivityMaterialProjectionService.ProjectIfDetected(
                    resource,
                    request);
                if (structuredProjection.MaterialCreated && structuredProjection.ProjectedMaterial is not null)
                {
                    ViewModel.AddProjectedMaterialToContext(
                        structuredProjection.ProjectedMaterial,
                        "Structured imported activity material created.");
                }

                imported++;

                if (!string.IsNullOrWhiteSpace(fallbackMessage))
                {
                    ViewModel.StatusText = fallbackMessage;
                }

                // Processing is awaited before the next file's dialog opens.
                if (dialog.ProcessAfterImport && addedItem is not null)
                {
                    await ProcessImportedItemAsync(addedItem, "external-import");
                }
            }

            // Example: two files closed without import and an empty status give "No files were
            // imported."; a failure warning, or any status already present, is left in place.
            if (imported == 0 && string.IsNullOrWhiteSpace(ViewModel.StatusText))
            {
                ViewModel.StatusText = "No files were imported.";
            }
        }

        private async Task OpenSelectedImageAreaProcessingAsync(ContextItem item)
        {
            // Only items that pass the view model's crop-candidate check and have a file path can
            // be processed; everything else gets an explanation.
            if (!ContextManagerViewModel.IsTeacherContextImageCropCandidate(item)
                || string.IsNullOrWhiteSpace(item.FilePath))
            {
                ViewModel.StatusText = "Process is available only for teacher-context PNG, JPEG, or WebP images.";
                return;
            }

            ImageCropSelectionWindow cropWindow = new(item.FilePath, item.DisplayName);
            IReadOnlyList<ImageCropSelectionResult>? selections = await cropWindow.ShowForSelectionsAsync();

            // A null result from the crop window means the user canceled; an empty list means no
            // areas were selected.
            if (selections is null)
            {
                ViewModel.StatusText = "Processing canceled.";
                return;
            }

            // Read before processing runs, so it reflects whether the item had a transcript
            // beforehand.
            bool openedFromTranscript = !string.IsNullOrWhiteSpace(item.TranscriptText);
            ApplicationLifecycleDiagnostics.Write(
                "vision-process-clicked",
                details: $"contextItemId={item.Id}; segments={selections.Count}");

            // Example: zero selections process the whole page, while three selections process
            // those three areas.
            bool processed = selections.Count == 0
                ? await ViewModel.ProcessTeacherImageWholePageAsync(item)
                : await ViewModel.ProcessTeacherImageAreasAsync(item, selections);

            if (processed)
            {
                OpenDetailsAfterSuccessfulTranscriptProcessing(item, openedFromTranscript);
                return;
            }

            // On failure the dialog shows the status text left by the view model; it is skipped
            // when the panel has no XamlRoot.
            if (XamlRoot is not null)
            {
                await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Image processing could not finish",
                    Content = ViewModel.StatusText,
                    CloseButtonText = "OK"
                }.ShowAsync();
            }
        }

        /// <summary>
        /// Being async void, exceptions here cannot be awaited by the caller. Segments are loaded
        /// from a repository created on each call from the shared connection factory.
        /// </summary>
        private async void ProcessMaterialItemPipelineAsync()
        {
            if (TransformationMaterialList.SelectedItem is not ContextItem item)
            {
                ViewModel.StatusText = "Select one material to process.";
                return;
            }

            if (item.SourceKind != ContextSourceKind.TeacherMaterial)
            {
                ViewModel.StatusText = "Processing is available only for materials.";
                return;
            }

            PreparedMaterialSegmentRepository repository = new(_connectionFactory);
            List<PreparedMaterialSegment> segments = repository.GetByMaterialItem(item.Id);

            if (segments.Count == 0)
            {
                ContentDialogResult result = await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Struttura non disponibile",
                    Content = "Questo materiale non ha ancora segmenti strutturali.\n\n" +
                              "È più prudente costruire prima la struttura del materiale, " +
                              "così la sintesi e l'adattamento lavorano su segmenti affidabili. " +
                              "C'è anche una funzione per suddividere un materiale incollato e " +
                              "unire di nuovo i suoi componenti separati.",
                    PrimaryButtonText = "Continua comunque con testo completo",
                    SecondaryButtonText = "Ok, lo faccio dopo",
                    DefaultButton = ContentDialogButton.Secondary
                }.ShowAsync();

                // Any result other than Primary, including closing the dialog, records the
                // missing-segment status; choosing Primary leaves the status unchanged.
                if (result != ContentDialogResult.Primary)
                {
                    ViewModel.StatusText = "Segnalato un problema: il materiale non ha segmenti strutturali.";
                }
            }
        }

        private async void HandleContextItemDrop(DragEventArgs e)
        {
            // Set before the first await, because the drag event returns to its sender once the
            // method yields.
            e.Handled = true;

            NorraVio.WinUI.ViewModels.ContextSectionViewModel? targetSection = GetSectionFromDrop(e);
            // A move needs both the item-id format and a section under the pointer; an id dropped
            // outside any section falls through to the storage-item check.
            if (HasContextItemId(e.DataView) && targetSection is not null)
            {
                string? contextItemId = await e.DataView.GetDataAsync(ContextItemIdDragFormat) as string;

                if (string.IsNullOrWhiteSpace(contextItemId))
                {
                    ViewModel.StatusText = "This context item could not be moved.";
                    return;
                }

                if (IsMaterialsSection(targetSection))
                {
                    ViewModel.CreateMaterialFromContextItem(contextItemId);
                }
                else
                {
                    ContextAddTarget moveTarget = ViewModel.GetAddTargetForSection(targetSection.Key);
                    // The move happens only when the target is confirmed ready; otherwise nothing
                    // changes.
                    if (await EnsureDropTargetReadyAsync(moveTarget))
                    {
                        ViewModel.MoveItemToTarget(contextItemId, moveTarget);
                    }
                }

                return;
            }

            if (HasStorageItems(e.DataView))
            {
                IReadOnlyList<string> filePaths = await GetDroppedFilePathsAsync(e);

                if (filePaths.Count == 0)
                {
                    ViewModel.StatusText = "This drop type is not supported yet.";
                    return;
                }

                // Files dropped on a section go to that section's target, once it is ready; files
                // dropped elsewhere use the view model's default target.
                if (targetSection is not null)
                {
                    ContextAddTarget target = ViewModel.GetAddTargetForSection(targetSection.Key);
                    if (await EnsureDropTargetReadyAsync(target))
                    {
                        await ImportFilePathsToTargetAsync(filePaths, target);
                    }
                }
                else
                {
                    await ImportFilePathsToTargetAsync(filePaths, ViewModel.GetDefaultAddTarget());
                }

                return;
            }

            // Reached by data that carries neither a context item id nor storage items.
            ViewModel.StatusText = "This drop type is not supported yet.";
        }
    }
