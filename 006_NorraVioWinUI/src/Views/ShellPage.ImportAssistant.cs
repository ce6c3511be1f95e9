/*
 * Imports a list of files into the active teaching context, with one assistant dialog per file,
 * and records each success in a shared plan. A teaching context must be active first: when none
 * is, the user picks one, and the batch stops with a status message if that still leaves none. The
 * first successful import creates the plan. Later dialogs receive that plan as their starting
 * point, and each later answer updates it. Each result is filed by the plan's placement mode into
 * the workspace, the materials package, or a classroom, sequence or lesson record, and the status
 * text changes along the way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;
using Windows.System;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage
{
    private async Task ImportFilePathsToTargetAsync(IReadOnlyList<string> filePaths, ContextAddTarget? requestedTarget)
    {
        // An empty list returns before any context check, so no dialog appears.
        if (filePaths.Count == 0)
        {
            return;
        }

        if (!TryGetActiveContextIds(out var classroomId, out var sequenceId, out var lessonId))
        {
            var selectedTarget = await ContextSelectionDialog.PromptAsync(
                XamlRoot,
                ViewModel.ClassroomService,
                ViewModel.SequencePlanService,
                ViewModel.LessonPlanService,
                ContextManager.GetDefaultAddTarget());

            if (selectedTarget is null)
            {
                ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
                return;
            }

            SetActiveContextFromCatalogSelection(selectedTarget);
        }

        // This is checked again after the selection dialog. If applying the chosen target still
        // leaves no active ids, the batch stops here and no file dialog is shown.
        if (!TryGetActiveContextIds(out _, out _, out _))
        {
            ContextManager.StatusText = AppLocalizationService.Current.GetString("Power.ContextRequiredBeforeAdding");
            return;
        }

        // The default add target is fixed once here, so every file in the batch starts from the
        // same default type and placement.
        requestedTarget ??= ContextManager.GetDefaultAddTarget();
        ActiveImportedResourcePlan? plan = null;
        foreach (var filePath in filePaths)
        {
            // Each file gets its own assistant dialog. From the second successful import on, the
            // existing plan is passed in so the dialog can start from it.
            var request = await ImportedResourceAssistantDialog.PromptAsync(
                XamlRoot,
                filePath,
                GetDefaultResourceType(requestedTarget),
                GetDefaultPlacement(requestedTarget),
                plan);
            // Cancelling ends the whole batch, not just this file. With no plan yet, nothing was
            // added. Otherwise the status names the plan's current run and its context path, so
            // the files imported before the cancel are still reported.
            if (request is null)
            {
                ContextManager.StatusText = plan is null
                    ? "Import cancelled."
                    : $"Added {ContextDisplayHelpers.CleanDisplayText(plan.CurrentRunDisplayName)} to {ContextDisplayHelpers.CleanDisplayText(plan.SelectedContextPath)}.";
                return;
            }

            // This applies only before the first successful import. A skipped attachment scope
            // drops this file and moves on to the next one, and the plan stays null.
            if (plan is null
                && !string.IsNullOrWhiteSpace(request.WorkspaceAttachmentScopeLabel)
                && WorkspaceAttachmentScopeDialog.IsScopeSkipped(request.WorkspaceAttachmentScopeLabel))
            {
                ContextManager.StatusText = "Attachment cancelled.";
                continue;
            }

            if (plan is not null)
            {
                ViewModel.ImportedResourceAssistantService.UpdatePlan(plan, request.Type.ToLabel(), request.Placement);
            }

            // Once the plan is in workspace mode, the requested target is used as it is. In every
            // other case, including the first file, the target is resolved from the placement
            // chosen in this dialog.
            var target = plan is { PlacementMode: ImportedResourcePlacement.Workspace }
                ? requestedTarget ?? ContextManager.GetDefaultAddTarget()
                : ResolveTargetForPlacement(request.Placement, requestedTarget ?? ContextManager.GetDefaultAddTarget());

            // Both calls adjust the request before ImportResourceAsync reads it, so they must stay
            // ahead of the import call.
            ApplyActiveContextIds(request);
            var fallbackStatus = ApplyUnavailablePlacementFallback(request);
            var result = await ResourceService.ImportResourceAsync(filePath, request, FileIntakeService);
            if (result.IsSuccess && result.Value is not null)
            {
                var workspaceResource = ContextManager.AddImportedResource(result.Value, target, request.Type);
                // The plan is built from the first successful import's type, placement and
                // workspace resource id, then reused for the rest of the batch.
                plan ??= ViewModel.ImportedResourceAssistantService.CreatePlan(
                    request.Type.ToLabel(),
                    request.Placement,
                    workspaceResource.Id);

                if (plan.PlacementMode == ImportedResourcePlacement.Workspace)
                {
                    ViewModel.ImportedResourceAssistantService.MarkResourceAdded(
                        plan,
                        new ImportedResourceRecord(
                            ImportedResourcePlacement.Workspace,
                            workspaceResource.Id,
                            workspaceResource.DisplayName,
                            workspaceResource.SourcePath,
                            workspaceResource.PersistedPath,
                            plan.CurrentResourceType,
                            workspaceResource.LastStatusText,
                            workspaceResource.LinkedSupportText,
                            workspaceResource.IngestionState,
                            workspaceResource.AttachmentProfile));
                }

                if (plan.PlacementMode == ImportedResourcePlacement.Materials)
                {
                    // Materials mode adds the file as a trial material, on top of the workspace
                    // entry created above. The record is written, and the material context
                    // refreshed, only when the material service returns a material.
                    _ = await ViewModel.MaterialPackageService.EnsureStarterPackageAsync();
                    var material = await ViewModel.MaterialPackageService.ImportResourceAsTrialMaterialAsync(
                        request,
                        filePath,
                        result.Value.DisplayName);
                    if (material is not null)
                    {
                        ViewModel.ImportedResourceAssistantService.MarkResourceAdded(
                            plan,
                            new ImportedResourceRecord(
                                ImportedResourcePlacement.Materials,
                                material.Id,
                                material.DisplayNameOrTitle,
                                material.SourcePath,
                                material.PersistedPath,
                                plan.CurrentResourceType,
                                plan.CurrentResourceType == ImportedResourceType.Curriculum
                                    ? "Imported as a trial curriculum material."
                                    : "Imported as a trial material.",
                                result.Value.LinkedSupportText,
                                result.Value.IngestionState,
                                target.ResourceRole));
                        ContextManager.RefreshMaterialContext();
                    }
                }

                // The three context placements share one record shape, built from the workspace
                // resource and tagged with the plan's own mode.
                if (plan.PlacementMode == ImportedResourcePlacement.Classroom
                    || plan.PlacementMode == ImportedResourcePlacement.Sequence
                    || plan.PlacementMode == ImportedResourcePlacement.Lesson)
                {
                    ViewModel.ImportedResourceAssistantService.MarkResourceAdded(
                        plan,
                        new ImportedResourceRecord(
                            plan.PlacementMode,
                            workspaceResource.Id,
                            workspaceResource.DisplayName,
                            workspaceResource.SourcePath,
                            workspaceResource.PersistedPath,
                            plan.CurrentResourceType,
                            workspaceResource.LastStatusText,
                            workspaceResource.LinkedSupportText,
                            workspaceResource.IngestionState,
                            workspaceResource.AttachmentProfile));
                }
            }

            // The fallback note is put in front of whatever status stands after this file, whether
            // or not the import succeeded.
            if (fallbackStatus is not null)
            {
                ContextManager.StatusText = $"{fallbackStatus} {ContextManager.StatusText}";
            }
        }
    }
}
