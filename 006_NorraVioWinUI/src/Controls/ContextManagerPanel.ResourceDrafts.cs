/*
 * Drives the panel's dialogs for adding, inspecting, clearing, removing, copying and renaming
 * context resources, then hands each confirmed choice to ViewModel. The add buttons share one
 * path: the action style is chosen from the active panel, a draft is built for that style, and
 * AddResourceAsync picks a dialog by resource kind and acts on whether the result was removed or
 * saved. Removal runs in two phases: ViewModel first prepares it, then the user confirms, then
 * CompleteResourceRemovalAsync finishes it. After most completed actions, ViewModel.StatusText is
 * set from the returned message and PublishShellChangedAsync runs so the rest of the shell sees
 * the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NorraVio.Application.CostEstimation;
using NorraVio.Models;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Helpers;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Services.WebSources;
using NorraVio.WinUI.Views;
using CoreRuntime = NorraVio.Application.Ai.Runtime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    /// <summary>
    /// Set to true after a successful restore, just before RefreshPendingRemovalUi runs, so that
    /// refresh treats the restored-item message as visible.
    /// </summary>
    private bool _pendingRemovalSnapshotVisible;

    /// <summary>
    /// The pending snapshot is checked twice: first before restoring, then through
    /// RestorePendingRemoval's own result, because the restore can still return null. Both failures
    /// show the same status text and leave the pending-removal UI untouched.
    /// </summary>
    private async void UndoPendingRemoval_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.PendingRemoval is not { } snapshot)
        {
            ViewModel.StatusText = "There is no recently removed file to restore.";
            return;
        }

        var restored = ViewModel.RestorePendingRemoval();
        if (restored is null)
        {
            ViewModel.StatusText = "There is no recently removed file to restore.";
            return;
        }

        // The message depends on ItemType, compared without regard to case. For example, "source
        // folder" still gets the re-validation message, while any other type gets the republish
        // message.
        PendingRemovalText.Text =
            string.Equals(restored.ItemType, "Source Folder", StringComparison.OrdinalIgnoreCase)
                ? $"Restored {restored.DisplayName}. StudyPilot will re-validate the folder before using it."
                : $"Restored {restored.DisplayName}. I republished it automatically to reconcile the filtered contexts and RAG index. Always verify the current context state before using it for decisions.";
        // The flag must be set before the refresh and the transient display, or they would work
        // from the old visibility state.
        _pendingRemovalSnapshotVisible = true;
        RefreshPendingRemovalUi();
        await ShowTransientPendingRemovalIfApplicableAsync();
    }

    /// <summary>
    /// Each of the five add buttons only chooses a ContextAddResourceKind; the shared logic is in
    /// AddResourceToSectionAsync.
    /// </summary>
    private async void AddNoteToSectionButton_Click(object sender, RoutedEventArgs e)
        => await AddResourceToSectionAsync(ContextAddResourceKind.Note);

    private async void AddFileToSectionButton_Click(object sender, RoutedEventArgs e)
        => await AddResourceToSectionAsync(ContextAddResourceKind.File);

    private async void AddScanToSectionButton_Click(object sender, RoutedEventArgs e)
        => await AddResourceToSectionAsync(ContextAddResourceKind.Scan);

    private async void AddWebsiteToSectionButton_Click(object sender, RoutedEventArgs e)
        => await AddResourceToSectionAsync(ContextAddResourceKind.Website);

    private async void AddWikipediaToSectionButton_Click(object sender, RoutedEventArgs e)
        => await AddResourceToSectionAsync(ContextAddResourceKind.Wikipedia);

    private async Task AddResourceToSectionAsync(ContextAddResourceKind kind)
    {
        // When navigation is not allowed, the method returns before any draft is built or any
        // dialog is opened.
        if (!PrepareNavigationIfAllowed("Continue"))
        {
            return;
        }

        // In the subject-bin panel the draft targets the fixed bin for the category (Add style).
        // In any other panel it targets the currently selected course, group and subject (Create
        // style).
        var style = ResolveSectionActionStyle();
        var targetCategory = kind.ToContextCategory();
        var draft = style == SectionActionStyle.Create
            ? CreateSectionResourceDraft(kind)
            : CreateTargetResourceDraft(kind, targetCategory);

        // No existing resource is passed, so a Removed result from these add flows has no effect
        // in AddResourceAsync.
        await AddResourceAsync(kind, draft, style, targetCategory, null);
    }

    /// <summary>
    /// Only the SubjectBin panel yields Add; every other ContextPanelKind yields Create.
    /// </summary>
    private SectionActionStyle ResolveSectionActionStyle()
    {
        return ViewModel.ActivePanel == ContextPanelKind.SubjectBin
            ? SectionActionStyle.Add
            : SectionActionStyle.Create;
    }

    private ContextResourceDraftViewModel CreateSectionResourceDraft(ContextAddResourceKind kind)
    {
        return new ContextResourceDraftViewModel
        {
            CourseName = ViewModel.SelectedCourseName,
            GroupName = ViewModel.SelectedGroupName,
            SubjectName = ViewModel.SelectedSubjectName,
            Category = kind.ToContextCategory(),
            Status = ContextResourceStatus.Active,
            IsSuggestedAutomation = false
        };
    }

    /// <summary>
    /// The placement is fixed: course "Unassigned", group "General", and a subject named after the
    /// category's bin. The selected course and subject are ignored.
    /// </summary>
    private ContextResourceDraftViewModel CreateTargetResourceDraft(ContextAddResourceKind kind, ContextCategory category)
    {
        return new ContextResourceDraftViewModel
        {
            CourseName = "Unassigned",
            GroupName = "General",
            SubjectName = category.ToSubjectBinName(),
            Category = category,
            Status = ContextResourceStatus.Active,
            IsSuggestedAutomation = false
        };
    }

    private async Task AddResourceAsync(
        ContextAddResourceKind kind,
        ContextResourceDraftViewModel draft,
        SectionActionStyle style,
        ContextCategory? targetCategory,
        ContextAddResourceViewModel? existingResource)
    {
        // Dialogs need a XamlRoot, so an unloaded control does nothing.
        if (XamlRoot is null)
        {
            return;
        }

        // The category's display name wins whenever a category is given. The selected subject and
        // then the draft's subject are used only when targetCategory is null, and a blank draft
        // subject becomes "Unnamed subject".
        var targetLabel = targetCategory?.ToDisplayName()
            ?? ViewModel.SelectedSubjectName
            ?? (string.IsNullOrWhiteSpace(draft.SubjectName) ? "Unnamed subject" : draft.SubjectName);

        // Websites always count as create-or-queue, even in Add style, so the rebuild-queue offer
        // after saving never applies to websites.
        var isCreateOrQueueAction = style == SectionActionStyle.Create || kind == ContextAddResourceKind.Website;
        ContextDraftResult result;

        // Wikipedia and Website each have their own dialog. All other kinds get the create/queue
        // dialog or the add-only dialog, depending on isCreateOrQueueAction.
        if (kind == ContextAddResourceKind.Wikipedia)
        {
            result = await ShowWikipediaDialogAsync(draft, existingResource, style, targetLabel, isCreateOrQueueAction);
        }
        else if (kind == ContextAddResourceKind.Website)
        {
            result = await ShowWebsiteDialogAsync(draft, style, targetLabel, isCreateOrQueueAction);
        }
        else
        {
            result = isCreateOrQueueAction
                ? await ShowCreateOrQueueDialogAsync(draft, style, targetLabel)
                : await ShowAddOnlyDialogAsync(draft, existingResource, style, targetLabel);
        }

        // A removal is acted on only when an existing resource was supplied; without one, a
        // Removed result falls through to the Saved check.
        if (result.Removed && existingResource is not null)
        {
            await RemoveWithKnowledgeStatusAsync(existingResource);
            return;
        }

        if (result.Saved)
        {
            ViewModel.StatusText = result.StatusMessage;
            await PublishShellChangedAsync();

            // The queue offer applies only to the add-only path, and the result is interpreted as
            // not file-backed.
            if (!isCreateOrQueueAction && ContextDraftResultInterpreter.ShouldOfferQueue(result, fileBacked: false))
            {
                OfferQueueForRebuildAsync();
            }
        }
    }

    /// <summary>
    /// Pre-fills the website dialog with the draft's placement. Recommendations returned by the
    /// dialog are ingested here, so the caller only sees a plain saved result.
    /// </summary>
    private async Task<ContextDraftResult> ShowWebsiteDialogAsync(
        ContextResourceDraftViewModel draft,
        SectionActionStyle style,
        string targetLabel,
        bool createOrQueue)
    {
        var websiteDialog = new WebsiteImportDialog
        {
            SelectedCourseName = draft.CourseName,
            SelectedGroupName = draft.GroupName,
            SelectedSubjectName = draft.SubjectName
        };
        // In Create style the category cannot be changed, and the locked target is shown as
        // "Category · Course / Group / Subject". For example, a draft in course A, group B,
        // subject C shows "<category> · A / B / C".
        if (style == SectionActionStyle.Create)
        {
            websiteDialog.AllowCategoryEditing = false;
            websiteDialog.LockedTargetLabel =
                $"{draft.Category.ToDisplayName()} · {draft.CourseName} / {draft.GroupName} / {draft.SubjectName}";
        }

        var preferences = App.Services.GetRequiredService<NorraVio.Repositories.AppPreferencesRepository>().Get();
        var result = await websiteDialog.WaitForDraftAsync(XamlRoot, preferences, createOrQueue);
        // Recommendations are ingested one at a time in list order, and the shell is published
        // once after all of them. The returned result sets only Saved, so the caller's StatusText
        // becomes the result's default StatusMessage.
        if (result.Recommendations.Count > 0)
        {
            foreach (var recommendation in result.Recommendations)
            {
                await ViewModel.IngestRecommendationAsync(recommendation);
            }

            await PublishShellChangedAsync();
            return new ContextDraftResult { Saved = true };
        }

        return result;
    }

    /// <summary>
    /// Uses the Wikipedia dialog only for recommendations. If none come back, the same draft goes
    /// on to the generic create/queue dialog, whatever the style.
    /// </summary>
    private async Task<ContextDraftResult> ShowWikipediaDialogAsync(
        ContextResourceDraftViewModel draft,
        ContextAddResourceViewModel? existingResource,
        SectionActionStyle style,
        string targetLabel,
        bool createOrQueue)
    {
        var wikipediaDialog = new WikipediaImportDialog();
        var preferences = App.Services.GetRequiredService<NorraVio.Repositories.AppPreferencesRepository>().Get();
        var result = await wikipediaDialog.WaitForDraftAsync(XamlRoot, preferences);
        if (result.Recommendations.Count > 0)
        {
            foreach (var recommendation in result.Recommendations)
            {
                await ViewModel.IngestRecommendationAsync(recommendation);
            }

            await PublishShellChangedAsync();
            return new ContextDraftResult { Saved = true };
        }

        return await ShowCreateOrQueueDialogAsync(draft, style, targetLabel);
    }

    /// <summary>
    /// Applies ViewModel's undo and reports its message; the shell is published even if there was
    /// nothing to undo.
    /// </summary>
    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        var result = await ViewModel.UndoLastOperationAsync();
        ViewModel.StatusText = result.StatusMessage;
        await PublishShellChangedAsync();
    }

    /// <summary>
    /// Rebuilds an editable draft from a displayed resource and reuses the create/queue or add-only
    /// draft dialogs for viewing, editing or removing it.
    /// </summary>
    private async Task ShowContextDetailsDialogAsync(ContextResourceViewModel resource)
    {
        if (XamlRoot is null)
        {
            return;
        }

        // The Id prefers the file resource id, then the web source id, then Guid.Empty. Title,
        // text and content type come from StoredItem when it exists. Otherwise they come from the
        // display name, a generated description and a Kind mapping, in which unlisted kinds become
        // Prompt.
        var draft = new ContextResourceDraftViewModel
        {
            Id = resource.FileResourceId ?? resource.WebSourceId ?? Guid.Empty,
            Title = resource.StoredItem?.Title ?? resource.DisplayName,
            SourceText = resource.StoredItem?.RawText ?? DescribeContextResource(resource),
            ContentType = resource.StoredItem?.ContentType ?? (resource.Kind switch
            {
                ContextCollectionKind.File => ContextResourceContentType.File,
                ContextCollectionKind.Website => ContextResourceContentType.Website,
                ContextCollectionKind.Note => ContextResourceContentType.MaterialNote,
                _ => ContextResourceContentType.Prompt
            }),
            Category = ResolveActionCategory(resource),
            CourseName = ResolveActionCourseName(resource),
            GroupName = ResolveActionGroupName(resource),
            SubjectName = ResolveActionSubjectName(resource),
            Status = resource.Status
        };

        var existingResource = BuildExistingResourceSnapshot(resource);
        var style = ResolveSectionActionStyle();
        var targetCategory = draft.Category;
        var targetLabel = targetCategory.ToDisplayName();

        // Unlike AddResourceAsync, a website here is not forced into create-or-queue; only the
        // panel decides.
        var isCreateOrQueueAction = style == SectionActionStyle.Create;

        ContextDraftResult result;
        if (isCreateOrQueueAction)
        {
            var dialog = new ContextCreateQueueDraftDialog();
            // File resources must carry a FileResourceId, because reading .Value on a null
            // nullable throws InvalidOperationException before the dialog opens.
            if (resource.Kind == ContextCollectionKind.File)
            {
                dialog.SetIngestionStatistics(await ViewModel.TryGetIngestionStatisticsAsync(resource.FileResourceId!.Value));
            }

            result = await dialog.WaitForDraftAsync(XamlRoot, draft, style, targetLabel);
        }
        else
        {
            var dialog = new ContextAddResourceDraftDialog();
            if (resource.Kind == ContextCollectionKind.File)
            {
                dialog.SetIngestionStatistics(await ViewModel.TryGetIngestionStatisticsAsync(resource.FileResourceId!.Value));
            }

            result = await dialog.WaitForDraftAsync(XamlRoot, draft, existingResource, style, targetLabel);
        }

        // Websites are removed through the live resource by the website-specific path; all other
        // kinds are removed through the snapshot built from it.
        if (result.Removed)
        {
            if (resource.Kind == ContextCollectionKind.Website)
            {
                await RemoveWebsiteWithKnowledgeStatusAsync(resource);
            }
            else
            {
                await RemoveWithKnowledgeStatusAsync(existingResource);
            }

            return;
        }

        if (result.Saved)
        {
            ViewModel.StatusText = result.StatusMessage;
            await PublishShellChangedAsync();
        }
    }

    /// <summary>
    /// Asks for confirmation, then clears the active contexts of the resource's subject while
    /// keeping them stored. Cancel is the default button, so pressing Enter does not clear
    /// anything.
    /// </summary>
    private async Task ClearResourceContextAsync(ContextAddResourceViewModel resource)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Clear active contexts?",
            Content = $"StudyPilot will clear all active contexts in {ResolveActionSubjectName(resource)} and keep them stored. You can undo this from the shortcut bar while it is available.",
            PrimaryButtonText = "Clear",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var result = await ViewModel.ClearResourceContextAsync(resource);
        ViewModel.StatusText = result.StatusMessage;
        await PublishShellChangedAsync();
    }

    /// <summary>
    /// The preparation call depends on scope: global resources use the global clear, all others use
    /// the per-subject clear. Its status message is shown even when no removal follows.
    /// </summary>
    private async Task RemoveWithKnowledgeStatusAsync(ContextAddResourceViewModel? resource)
    {
        if (resource is null)
        {
            return;
        }

        var preparedRemoval = resource.SourceScope == ContextSourceScope.Global
            ? await ViewModel.ClearGlobalResourceContextAsync(resource)
            : await ViewModel.ClearResourceContextAsync(resource);
        ViewModel.StatusText = preparedRemoval.StatusMessage;
        // The confirmation dialog appears only when the preparation asked for a removal and the
        // control still has a XamlRoot.
        if (!preparedRemoval.RemovalRequested || XamlRoot is null)
        {
            return;
        }

        // When ProtectsTeacherWork is true, both the dialog text and the primary button wording
        // say that teacher work will be preserved.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Remove content?",
            Content = BuildRemovalDialogContent(preparedRemoval.ProtectsTeacherWork),
            PrimaryButtonText = preparedRemoval.ProtectsTeacherWork ? "Remove and preserve teacher work" : "Remove",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // This second call finishes the removal that the preparation step set up; it runs only
        // after the user presses the primary button.
        var result = await ViewModel.CompleteResourceRemovalAsync();
        ViewModel.StatusText = result.StatusMessage;
        await PublishShellChangedAsync();
    }

    private async void CopyToContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless copy planning is allowed and the clicked item is a MenuFlyoutItem
        // whose Tag is a ContextAddResourceViewModel.
        if (!PrepareCopyDestinationPlanningIfAllowed() || sender is not MenuFlyoutItem { Tag: ContextAddResourceViewModel resource })
        {
            return;
        }

        await ShowDuplicateContextDialogAsync(resource);
    }

    private async Task ShowDuplicateContextDialogAsync(ContextAddResourceViewModel resource)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var preferences = App.Services.GetRequiredService<NorraVio.Repositories.AppPreferencesRepository>().Get();
        // The destination tree includes archived resources only when the ShowArchivedResources
        // preference is on.
        var dialog = new ContextDuplicateDialog(ViewModel.SourceCatalogService.BuildDestinationTree(preferences.ShowArchivedResources));

        // A null plan means the user left the destination dialog without choosing, so no
        // confirmation is shown.
        if (await dialog.WaitForPlanAsync(XamlRoot) is not { } plan)
        {
            return;
        }

        await ShowCopyConfirmationAsync(resource, plan);
    }

    private async Task ShowCopyConfirmationAsync(ContextAddResourceViewModel resource, ContextDuplicatePlan plan)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var impact = ViewModel.SourceCatalogService.AssessCopyImpact(resource, plan);
        // When placement is preserved, a fixed phrase is used. Otherwise the non-blank target
        // names are joined with " › ". For example, course "Biology", an empty group and subject
        // "Cells" give "Biology › Cells".
        var destination = plan.PreserveOriginalPlacement
            ? "the previous folder structure"
            : string.Join(" › ", new[] { plan.TargetCourseName, plan.TargetGroupName, plan.TargetSubjectName }.Where(value => !string.IsNullOrWhiteSpace(value)!));
        var messageLines = new List<string>();

        // The two extraction warnings go before the main question, so they are the first lines the
        // user reads.
        if (impact.Preparation == ContextCopyPreparationResult.ExtractionIsBlocking)
        {
            messageLines.Add("Smart ingestion is incomplete or unavailable within its configured timeout, so StudyPilot will not reuse its outline.");
            messageLines.Add("The raw file can still be copied and processed separately, but semantic/hybrid duplicate suggestions may be weaker immediately after copying.");
        }

        messageLines.Add($"Copy active context from {resource.DisplayName} into {destination}?");

        // Usage counts appear only when the assessment asks for a usage prompt and the counts add
        // up to more than zero. For example, 1 worksheet, 0 presentations and 2 prepared materials
        // give 3, so the line is shown.
        if (impact.TriggersUsagePrompt &&
            impact.CurrentWorksheetUsageCount + impact.CurrentPresentationUsageCount + impact.PreparedMaterialUsageCount > 0)
        {
            messageLines.Add(
                $"It is already used in the current lesson plan ({impact.CurrentWorksheetUsageCount}), slides ({impact.CurrentPresentationUsageCount})," +
                $" and prepared material ({impact.PreparedMaterialUsageCount}).");
        }

        if (impact.TriggersUsagePrompt &&
            impact.ArchivedPlanUsageCount + impact.ArchivedPresentationUsageCount + impact.ArchivedPreparedMaterialUsageCount > 0)
        {
            messageLines.Add(
                $"It also appears in archived lesson plans ({impact.ArchivedPlanUsageCount}), archived presentations ({impact.ArchivedPresentationUsageCount}), and archived preparations ({impact.ArchivedPreparedMaterialUsageCount}).");
        }

        messageLines.Add("Teacher edits, extracted text, summaries, active state, and an inspectable snapshot will be copied into the destination. Existing teacher work will not be regenerated.");

        // Paragraphs are separated by blank lines, and Cancel is the default button.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Copy active context?",
            Content = string.Join("\n\n", messageLines),
            PrimaryButtonText = "Copy",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // The deferred option exists only when the plan needs manual review; without it, the
        // dialog offers just Copy and Cancel.
        if (plan.ManualReviewRequired)
        {
            dialog.SecondaryButtonText = "Copy, defer rebuild";
        }

        var response = await dialog.ShowAsync();
        // Only Copy or "Copy, defer rebuild" continue. Copy queues a rebuild (queueRebuild true),
        // the secondary button skips it, and closing the dialog copies nothing.
        if (response != ContentDialogResult.Primary && response != ContentDialogResult.Secondary)
        {
            return;
        }

        var result = await ViewModel.CopyResourceAsync(resource, plan, queueRebuild: response != ContentDialogResult.Secondary);
        ViewModel.StatusText = result.StatusMessage;
        await PublishShellChangedAsync();
    }

    /// <summary>
    /// The rename needs editing permission, a menu item tagged with the resource and a XamlRoot;
    /// otherwise the click does nothing.
    /// </summary>
    private async void RenameContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!PrepareMetadataEditingIfAllowed() || sender is not MenuFlyoutItem { Tag: ContextAddResourceViewModel resource } || XamlRoot is null)
        {
            return;
        }

        // Starts from EditableTitle. The text typed here is passed unchanged to
        // RenameResourceAsync.
        var input = new TextBox
        {
            Text = resource.EditableTitle,
            PlaceholderText = "Active context title"
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = $"Type: {resource.TypeBadge}",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
                },
                new TextBlock
                {
                    Text = "The source URL, file path, and stored content will stay unchanged.",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
                    TextWrapping = TextWrapping.WrapWholeWords
                },
                input
            }
        };

        // Save is the default button, so pressing Enter in the text box confirms the rename.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Rename context",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var result = await ViewModel.RenameResourceAsync(resource, input.Text);
        ViewModel.StatusText = result.StatusMessage;
        await PublishShellChangedAsync();
    }
}
