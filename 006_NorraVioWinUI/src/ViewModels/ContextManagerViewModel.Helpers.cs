/*
 * Supports the context manager view model with selection-change notifications, preview refresh,
 * page-tag handling and opening an item's source file. When the context changes,
 * NotifyContextChanged rebuilds or clears the bundle preview for the active page, tells the shared
 * context manager service, and then raises the context properties. Page tags are normalized to
 * lowercase words, and RefreshPreviewForActivePage and GetPageTitle compare against those exact
 * strings. File opening reports each outcome through StatusText instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Creative;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Pairs an item awaiting removal with the token source that can cancel that pending removal.
    /// </summary>
    private sealed record PendingContextRemoval(ContextItem Item, CancellationTokenSource Cancellation);

    /// <summary>
    /// Captures an item's availability and use mode under its stable key.
    /// </summary>
    private sealed record ContextSessionItemState(
        string StableKey,
        ContextAvailabilityState AvailabilityState,
        ContextUseMode UseMode);

    private static readonly TimeSpan RemovalUndoWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bindings re-read only the properties named here, so every property whose value depends on
    /// the selected item must be listed, or its control keeps showing the previous selection's
    /// state.
    /// </summary>
    private void RaiseSelectionPropertiesChanged()
    {
        RaisePropertyChanged(nameof(HasSelectedItem));
        RaisePropertyChanged(nameof(CanActivateOrProcessSelectedItem));
        RaisePropertyChanged(nameof(CanReprocessSelectedItem));
        RaisePropertyChanged(nameof(ProcessOrReprocessSelectedLabel));
        RaisePropertyChanged(nameof(CanPauseSelectedItem));
        RaisePropertyChanged(nameof(CanTogglePauseSelectedItem));
        RaisePropertyChanged(nameof(CanEditSelectedItem));
        RaisePropertyChanged(nameof(CanRenameSelectedItem));
        RaisePropertyChanged(nameof(CanEjectSelectedItem));
        RaisePropertyChanged(nameof(CanDeleteSelectedItem));
        RaisePropertyChanged(nameof(CanProcessSelectedArea));
        RaisePropertyChanged(nameof(ShouldShowSelectedItemProcessButton));
        RaisePropertyChanged(nameof(SelectedItemProcessButtonVisibility));
        RaisePropertyChanged(nameof(CanUseSelectedItemProcessButton));
        RaisePropertyChanged(nameof(SelectedItemPauseButtonVisibility));
        RaisePropertyChanged(nameof(CanProcessSelectedAudio));
        RaisePropertyChanged(nameof(CanAddSelectedItemToCurrentWorksheet));
        RaisePropertyChanged(nameof(CanAttachSelectedItemToCurrentLessonPhase));
        RaisePropertyChanged(nameof(CanCopySelectedItemToTarget));
        RaisePropertyChanged(nameof(CanCreateMaterialsFromSelectedSource));
        RaisePropertyChanged(nameof(AddToCurrentWorksheetTooltip));
        RaisePropertyChanged(nameof(AttachToCurrentLessonPhaseTooltip));
        RaisePropertyChanged(nameof(CopyToTargetTooltip));
        RaisePropertyChanged(nameof(CreateMaterialsFromSelectedSourceTooltip));
        RaisePropertyChanged(nameof(SelectedUseMode));
        RaisePropertyChanged(nameof(PauseResumeToolbarGlyph));
        RaisePropertyChanged(nameof(PauseResumeToolbarTooltip));
        RaisePropertyChanged(nameof(SelectedMaterialName));
        RaisePropertyChanged(nameof(SelectedMaterialType));
        RaisePropertyChanged(nameof(SelectedContentStatusText));
        RaisePropertyChanged(nameof(SelectedUseStatusText));
        RaisePropertyChanged(nameof(SelectedStorageStatusText));
        RaisePropertyChanged(nameof(SelectedAreaStatusText));
        RaisePropertyChanged(nameof(SelectedTextSizeText));
        RaisePropertyChanged(nameof(SelectedHintText));
        RaisePropertyChanged(nameof(SelectedDetailVisibility));
        RaisePropertyChanged(nameof(EmptyDetailVisibility));
    }

    /// <summary>
    /// The preview is refreshed first, so the service notification and the raised properties follow
    /// a bundle preview that already reflects the new context.
    /// </summary>
    private void NotifyContextChanged()
    {
        RefreshPreviewForActivePage();
        _contextManagerService.NotifyContextChanged();
        RaiseContextPropertiesChanged();
    }

    private void RefreshPreviewForActivePage()
    {
        // Only the material page gets a bundle preview. The check is exact and case-sensitive, so
        // it relies on a normalized tag such as "material". Any other tag, including an
        // unnormalized "MaterialPage", clears the preview.
        if (ActivePageTag == "material")
        {
            RefreshBundlePreview("MaterialDraft");
            return;
        }

        ClearBundlePreview();
    }

    /// <summary>
    /// Removes every "Page" occurrence in any case, then trims and lowercases: "MaterialPage"
    /// becomes "material", and " LessonPage " becomes "lesson".
    /// </summary>
    private static string NormalizeTag(string pageTag)
    {
        return pageTag
            .Replace("Page", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToLowerInvariant();
    }

    private static string GetPageTitle(string pageTag)
    {
        // Expects a normalized lowercase tag; any other value, such as "Lesson" with a capital,
        // falls through to "Home".
        return pageTag switch
        {
            "classroom" => "Classroom",
            "sequence" => "Sequence",
            "lesson" => "Lesson",
            "material" => "Material",
            "worksheet" => "Worksheet",
            "evaluation" => "Evaluation",
            "settings" => "Settings",
            _ => "Home"
        };
    }

    private async Task OpenLocationAsync(ContextItem item)
    {
        // A blank or missing path gets the not-found message without touching the storage API.
        if (string.IsNullOrWhiteSpace(item.FilePath) || !File.Exists(item.FilePath))
        {
            StatusText = "The source file could not be found.";
            return;
        }

        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(item.FilePath);
            // A false result means no launch happened, which produces the could-not-be-opened
            // message.
            var launched = await Windows.System.Launcher.LaunchFileAsync(file);
            StatusText = launched ? "File opened." : "The source file could not be opened.";
        }
        catch (FileNotFoundException)
        {
            // Reached when the file disappears between the existence check and the open. Access
            // denial and any other exception below also set the could-not-be-opened message, so
            // nothing escapes this block.
            StatusText = "The source file could not be found.";
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = "The source file could not be opened.";
        }
        catch (Exception)
        {
            StatusText = "The source file could not be opened.";
        }
    }
}
