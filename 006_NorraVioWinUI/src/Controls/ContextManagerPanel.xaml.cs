/*
 * Code-behind for a WinUI panel that lists context items in sections and rubrics. It lets the user
 * add files, websites, Wikipedia articles, scans and notes, either to a default target or to a
 * chosen section or rubric. The constructor takes its view model and import, navigation and draft
 * services from App.Services and makes the view model the DataContext. Toolbar and item handlers
 * check the selected item and then call the view model, a dialog or a window. Drops resolve a
 * target, wait for it to be ready and import the dropped files. A left press on an item selects
 * it, stores drag state in the _pending fields and captures the pointer. The scroll handler lets
 * nested scroll viewers take wheel input before the outer list does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views.Windows;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    public ContextManagerViewModel ViewModel { get; }

    private FileIntakeService FileIntakeService { get; }

    private ScanImportService ScanImportService { get; }

    private IResourceImportService ResourceImportService { get; }

    private IWebSourceImportWorkflow WebSourceImportWorkflow { get; }

    private IWikipediaArticleService WikipediaArticleService { get; }

    private IWikimediaCommonsService WikimediaCommonsService { get; }

    private WikimediaCommonsDownloadService WikimediaCommonsDownloadService { get; }

    private IImportedResourceStorageRouter ImportedResourceStorageRouter { get; }

    private IImportedActivityMaterialProjectionService ImportedActivityMaterialProjectionService { get; }

    private ActiveTeachingContextService ActiveTeachingContextService { get; }

    private ContextItemDragService ContextItemDragService { get; }

    private ShellNavigationService NavigationService { get; }

    /// <summary>
    /// Identifier of the custom data format that carries a context item id during a drag.
    /// </summary>
    private const string ContextItemIdDragFormat = "NorraVio.ContextItemId";

    private const double InternalDragStartThreshold = 6;

    private ILocalAudioRuntimeProbeService AudioRuntimeProbeService { get; }

    private SessionDraftRegistry SessionDraftRegistry { get; }

    /// <summary>
    /// The _pending fields hold the item, element, pointer id, positions and opacity stored by
    /// ContextItem_PointerPressed when a left-button press may become a drag.
    /// </summary>
    private NorraVio.WinUI.Models.ContextItem? _pendingDragItem;

    private FrameworkElement? _pendingDragElement;

    private uint? _pendingDragPointerId;

    private Point _pendingDragRootPoint;

    private Point _pendingDragAnchorPoint;

    /// <summary>
    /// Reset to false on each new press, before any movement happens.
    /// </summary>
    private bool _isInternalDragging;

    /// <summary>
    /// The element whose detail flyout is open; HideActiveDetailFlyout uses it before removal,
    /// deletion, clearing and double-tap actions.
    /// </summary>
    private FrameworkElement? _activeDetailFlyoutElement;

    /// <summary>
    /// Holds the teacher note windows opened from this panel.
    /// </summary>
    private readonly List<TeacherNoteWindow> _teacherNoteWindows = new();

    /// <summary>
    /// Field initializers run before the constructor body, so this factory is resolved before the
    /// services assigned below.
    /// </summary>
    private readonly NorraVio.Persistence.Repositories.IDatabaseConnectionFactory _connectionFactory =
        App.Services.GetRequiredService<NorraVio.Persistence.Repositories.IDatabaseConnectionFactory>();

    /// <summary>
    /// Opacity of the pressed element, saved when the press happens.
    /// </summary>
    private double _pendingDragElementOpacity = 1;

    public ContextManagerPanel()
    {
        ViewModel = App.Services.GetRequiredService<ContextManagerViewModel>();
        FileIntakeService = App.Services.GetRequiredService<FileIntakeService>();
        ScanImportService = App.Services.GetRequiredService<ScanImportService>();
        ResourceImportService = App.Services.GetRequiredService<IResourceImportService>();
        WebSourceImportWorkflow = App.Services.GetRequiredService<IWebSourceImportWorkflow>();
        WikipediaArticleService = App.Services.GetRequiredService<IWikipediaArticleService>();
        WikimediaCommonsService = App.Services.GetRequiredService<IWikimediaCommonsService>();
        WikimediaCommonsDownloadService = App.Services.GetRequiredService<WikimediaCommonsDownloadService>();
        ImportedResourceStorageRouter = App.Services.GetRequiredService<IImportedResourceStorageRouter>();
        ImportedActivityMaterialProjectionService = App.Services.GetRequiredService<IImportedActivityMaterialProjectionService>();
        ActiveTeachingContextService = App.Services.GetRequiredService<ActiveTeachingContextService>();
        ContextItemDragService = App.Services.GetRequiredService<ContextItemDragService>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        AudioRuntimeProbeService = App.Services.GetRequiredService<ILocalAudioRuntimeProbeService>();
        SessionDraftRegistry = App.Services.GetRequiredService<SessionDraftRegistry>();
        // The services are resolved before InitializeComponent, so they are already set when XAML
        // construction runs.
        InitializeComponent();
        DataContext = ViewModel;
        // Registered with handledEventsToo so the panel still sees wheel events that child
        // controls have marked handled.
        ContextItemsContent.AddHandler(
            PointerWheelChangedEvent,
            new PointerEventHandler(ContextItemsContent_PointerWheelChanged),
            handledEventsToo: true);
    }

    /// <summary>
    /// Scrolls the outer item list by the raw wheel delta. It does this only when no nested scroll
    /// viewer under the pointer can use the wheel in that direction.
    /// </summary>
    private void ContextItemsContent_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var properties = e.GetCurrentPoint(ContextItemsScrollViewer).Properties;
        var delta = properties.MouseWheelDelta;
        // Horizontal wheels, zero deltas and a list that has nothing to scroll are left to the
        // default handling.
        if (delta == 0 ||
            properties.IsHorizontalMouseWheel ||
            ContextItemsScrollViewer.ScrollableHeight <= 0)
        {
            return;
        }

        // A nested viewer that can still move in this direction keeps the event.
        if (FindScrollableNestedViewer(e.OriginalSource as DependencyObject, delta) is not null)
        {
            return;
        }

        // A positive delta means wheel up, so the offset gets smaller. Example: offset 300 with
        // delta 120 gives 180. Offset 50 with delta 120 clamps to 0.
        var nextOffset = Math.Clamp(
            ContextItemsScrollViewer.VerticalOffset - delta,
            0,
            ContextItemsScrollViewer.ScrollableHeight);

        // At an edge the clamped offset matches the current one. The event then stays unhandled
        // and the wheel input can pass on to other handlers.
        if (Math.Abs(nextOffset - ContextItemsScrollViewer.VerticalOffset) < 0.1)
        {
            return;
        }

        // Animation is turned off so a fast run of wheel notches lands on each computed offset at
        // once.
        ContextItemsScrollViewer.ChangeView(
            null,
            nextOffset,
            null,
            disableAnimation: true);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the event source and stops at ContextItemsContent. It returns
    /// the first inner ScrollViewer that can still scroll for this delta.
    /// </summary>
    private ScrollViewer? FindScrollableNestedViewer(DependencyObject? originalSource, int delta)
    {
        var current = originalSource;
        while (current is not null && current != ContextItemsContent)
        {
            if (current is ScrollViewer scrollViewer &&
                scrollViewer != ContextItemsScrollViewer &&
                CanScrollVertically(scrollViewer, delta))
            {
                return scrollViewer;
            }

            // If the parent cannot be resolved, the source is treated as having no scrollable
            // nested viewer.
            try
            {
                current = VisualTreeHelper.GetParent(current);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// With a delta of 0 or more the viewer must be below its top. With a negative delta it must be
    /// above its bottom. Example: offset 0 and delta 120 gives false, so the outer list scrolls
    /// instead.
    /// </summary>
    private static bool CanScrollVertically(ScrollViewer scrollViewer, int delta)
    {
        if (scrollViewer.ScrollableHeight <= 0)
        {
            return false;
        }

        return delta >= 0
            ? scrollViewer.VerticalOffset > 0
            : scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsPinned)
        {
            ViewModel.Unpin();
        }
        else
        {
            ViewModel.Pin();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IsOpen = false;
    }

    /// <summary>
    /// The three draft handlers do nothing when ResolveDraftFromSender cannot find a draft for the
    /// clicked element.
    /// </summary>
    private async void ContinueDraftButton_Click(object sender, RoutedEventArgs e)
    {
        var draft = ResolveDraftFromSender(sender);
        if (draft is null)
        {
            return;
        }

        await draft.ContinueAsync();
        // The status is set only after ContinueAsync completes.
        ViewModel.StatusText = $"{draft.KindText} opened.";
    }

    private async void SaveDraftButton_Click(object sender, RoutedEventArgs e)
    {
        var draft = ResolveDraftFromSender(sender);
        if (draft is null)
        {
            return;
        }

        var saved = await SessionDraftRegistry.SaveAsync(draft);
        // The status text reports the boolean returned by the registry, so a failed save does not
        // throw here.
        ViewModel.StatusText = saved
            ? $"{draft.KindText} saved."
            : $"{draft.KindText} could not be saved.";
    }

    private async void DiscardDraftButton_Click(object sender, RoutedEventArgs e)
    {
        var draft = ResolveDraftFromSender(sender);
        if (draft is null)
        {
            return;
        }

        // The discard happens only after the user confirms; a cancelled dialog leaves the draft
        // and the status text as they were.
        if (!await ConfirmDiscardDraftAsync(draft))
        {
            return;
        }

        await SessionDraftRegistry.DiscardAsync(draft);
        ViewModel.StatusText = "Draft discarded.";
    }

    /// <summary>
    /// The toolbar add handlers use the view model's default target, and none of them runs the
    /// readiness check that the section and rubric handlers use.
    /// </summary>
    private async void AddFileButton_Click(object sender, RoutedEventArgs e)
    {
        var target = ViewModel.GetDefaultAddTarget();
        await ImportPickedFilesToTargetAsync(target);
    }

    private async void AddWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        await AddWebsiteToTargetAsync(ViewModel.GetDefaultAddTarget());
    }

    private async void AddWikipediaButton_Click(object sender, RoutedEventArgs e)
    {
        await AddWikipediaToTargetAsync(ViewModel.GetDefaultAddTarget());
    }

    private async void AddWebsiteToSectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The section is read from the button's command parameter; a sender without a
        // ContextSectionViewModel does nothing.
        if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForSection(section.Key);

        // A target that is not ready ends the handler before any dialog opens.
        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        await AddWebsiteToTargetAsync(target);
    }

    private async void AddWikipediaToSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForSection(section.Key);

        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        await AddWikipediaToTargetAsync(target);
    }

    private async Task AddWikipediaToTargetAsync(ContextAddTarget target)
    {
        await OpenWikipediaArticleImportAsync(target);
    }

    private async Task AddWebsiteToTargetAsync(ContextAddTarget target)
    {
        // A ContentDialog needs a XamlRoot in WinUI, so it is taken from this panel. The dialog
        // starts with the placement the target suggests.
        var dialog = new Views.WebsiteImportDialog(WebSourceImportWorkflow, GetDefaultPlacement(target))
        {
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Resource is not null)
        {
            // The dialog's resource can carry a placement other than the suggested one, so the
            // final target comes from ResolveTargetForPlacement.
            ViewModel.AddImportedResourceToTarget(dialog.Resource, ResolveTargetForPlacement(dialog.Resource.Placement, target));
        }
    }

    private async void AddScanButton_Click(object sender, RoutedEventArgs e)
    {
        var target = ViewModel.GetDefaultAddTarget();
        await AddScanToTargetAsync(target);
    }

    private void AddNoteButton_Click(object sender, RoutedEventArgs e)
    {
        var target = ViewModel.GetDefaultAddTarget();
        OpenTeacherNoteWindow(target);
    }

    private async void AddFileToRubricButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextRubricViewModel>(sender) is not { } rubric)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForRubric(rubric.Key);

        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        await ImportPickedFilesToTargetAsync(target);
    }

    private async void AddNoteToRubricButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextRubricViewModel>(sender) is not { } rubric)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForRubric(rubric.Key);

        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        OpenTeacherNoteWindow(target);
    }

    private async void AddFileToSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForSection(section.Key);

        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        await ImportPickedFilesToTargetAsync(target);
    }

    private async void AddScanToSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
        {
            return;
        }

        // Unlike the other section handlers, this one passes the target straight to
        // AddScanToTargetAsync without calling EnsureDropTargetReadyAsync.
        var target = ViewModel.GetAddTargetForSection(section.Key);
        await AddScanToTargetAsync(target);
    }

    private async void AddNoteToSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveCommandParameter<ContextSectionViewModel>(sender) is not { } section)
        {
            return;
        }

        var target = ViewModel.GetAddTargetForSection(section.Key);

        if (!await EnsureDropTargetReadyAsync(target))
        {
            return;
        }

        OpenTeacherNoteWindow(target);
    }

    /// <summary>
    /// Handles the selected item in this order: an image crop candidate, then an audio candidate,
    /// then reprocessing, then plain activate or process. A paused image or audio item skips its
    /// special window and goes on to the later checks.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (ContextManagerViewModel.IsTeacherContextImageCropCandidate(ViewModel.SelectedItem))
        {
            var selectedForCrop = ViewModel.SelectedItem;
            if (selectedForCrop is not null &&
                selectedForCrop.AvailabilityState != ContextAvailabilityState.Paused)
            {
                await OpenCropSelectionWindowAsync(selectedForCrop);
                return;
            }
        }

        if (ContextManagerViewModel.IsTeacherContextAudioCandidate(ViewModel.SelectedItem))
        {
            var selectedForProcessing = ViewModel.SelectedItem;
            if (selectedForProcessing is not null &&
                selectedForProcessing.AvailabilityState != ContextAvailabilityState.Paused)
            {
                await OpenAudioProcessingDialogAsync(selectedForProcessing, "toolbar");
                return;
            }
        }

        // Reprocessing with confirmation is chosen only when the button label does not start with
        // "Process" (case-insensitive). A label such as "Process" falls through to
        // ActivateOrProcessSelectedItemAsync.
        if (ViewModel.CanReprocessSelectedItem &&
            ViewModel.SelectedItem is not null &&
            !ViewModel.ProcessOrReprocessSelectedLabel.StartsWith("Process", StringComparison.OrdinalIgnoreCase))
        {
            await ReprocessSelectedItemWithConfirmationAsync();
            return;
        }

        // The item and whether it already had transcript text are captured before processing. This
        // lets the details view open only when processing created a transcript.
        var selectedBeforeProcessing = ViewModel.SelectedItem;
        var hadTranscriptBeforeProcessing = !string.IsNullOrWhiteSpace(selectedBeforeProcessing?.TranscriptText);
        await ViewModel.ActivateOrProcessSelectedItemAsync();
        OpenDetailsAfterSuccessfulTranscriptProcessing(selectedBeforeProcessing, hadTranscriptBeforeProcessing, openEvenIfTranscriptAlreadyExisted: false);
    }

    /// <summary>
    /// Unlike ActivateButton_Click, this path opens the crop window or audio dialog without
    /// checking for the paused state. It also tags the audio dialog with "toolbar-play".
    /// </summary>
    private async void ProcessToolbarButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = ViewModel.SelectedItem;
        if (selectedItem is null)
        {
            ViewModel.StatusText = "Select an item first.";
            return;
        }

        if (ContextManagerViewModel.IsTeacherContextImageCropCandidate(selectedItem))
        {
            await OpenCropSelectionWindowAsync(selectedItem);
            return;
        }

        if (ContextManagerViewModel.IsTeacherContextAudioCandidate(selectedItem))
        {
            await OpenAudioProcessingDialogAsync(selectedItem, "toolbar-play");
            return;
        }

        if (ContextManagerViewModel.CanReprocessItem(selectedItem))
        {
            // Confirmation is asked only when the teacher has reviewed the transcript. Otherwise
            // the overwrite flag is passed as true without a prompt.
            if (ContextManagerViewModel.HasTeacherReviewedTranscript(selectedItem) &&
                !await ConfirmTeacherReviewedReprocessAsync())
            {
                return;
            }

            await ViewModel.ReprocessSelectedItemAsync(teacherReviewedOverwriteConfirmed: true);
            return;
        }

        await ViewModel.ActivateOrProcessSelectedItemAsync();
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.PauseSelectedItem();
    }

    private async void PauseResumeButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.TogglePauseOrResumeSelectedItemAsync();
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedItemAsync();
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedContextItemDetails("Details");
    }

    private void EjectButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.EjectSelectedItem();
    }

    private void IncludeButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IncludeSelectedItem();
    }

    private void IgnoreButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IgnoreSelectedItem();
    }

    /// <summary>
    /// Same ejection as EjectButton_Click, but the open detail flyout is closed first so it does
    /// not stay on the removed item.
    /// </summary>
    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        HideActiveDetailFlyout();
        ViewModel.EjectSelectedItem();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // If the user does not confirm, nothing changes, not even the flyout.
        var confirmed = await ConfirmDeleteSelectedItemAsync();
        if (!confirmed)
        {
            return;
        }

        HideActiveDetailFlyout();
        ViewModel.DeleteSelectedItem();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        HideActiveDetailFlyout();
        ViewModel.ClearContext();
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UndoClear();
    }

    private void ContextItem_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is NorraVio.WinUI.Models.ContextItem item)
        {
            ViewModel.SelectItem(item);
        }
    }

    /// <summary>
    /// Moves the selected item to the target chosen in the combo box. The selection is then reset
    /// to null so the same target can be picked again.
    /// </summary>
    private async void MoveTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Resetting SelectedItem to null fires this handler again. That second call ends here
        // because the selected item is no longer a ContextAddTarget.
        if (sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not ContextAddTarget target ||
            !ViewModel.HasSelectedItem)
        {
            return;
        }

        if (!await EnsureDropTargetReadyAsync(target))
        {
            comboBox.SelectedItem = null;
            return;
        }

        ViewModel.MoveSelectedItemToTarget(target);
        comboBox.SelectedItem = null;
    }

    private void Panel_DragOver(object sender, DragEventArgs e)
    {
        HandleDragOver(e);
        e.Handled = true;
    }

    private async void Panel_Drop(object sender, DragEventArgs e)
    {
        // Marked handled before the await so the drop does not also bubble to the shell's drop.
        e.Handled = true;
        // The deferral keeps the drop operation open while the asynchronous import reads the data
        // package. It is completed in finally even if the import throws.
        var deferral = e.GetDeferral();
        try
        {
            // A drop on the panel background goes to the General target.
            await ImportDroppedItemsAsync(e.DataView, ContextAddTarget.General);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void Rubric_DragOver(object sender, DragEventArgs e)
    {
        HandleDragOver(e);
        e.Handled = true;
    }

    private void Section_DragOver(object sender, DragEventArgs e)
    {
        HandleDragOver(e);
        e.Handled = true;
    }

    /// <summary>
    /// Imports into the rubric that is the DataContext of the element dropped on.
    /// </summary>
    private async void Rubric_Drop(object sender, DragEventArgs e)
    {
        // When the element has no rubric context, the event is left unhandled and keeps routing.
        if (sender is not FrameworkElement element || element.DataContext is not ContextRubricViewModel rubric)
        {
            return;
        }

        e.Handled = true;
        var deferral = e.GetDeferral();
        try
        {
            await ImportDroppedItemsAsync(e.DataView, ViewModel.GetAddTargetForRubric(rubric.Key));
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Imports into the section that is the DataContext of the element dropped on.
    /// </summary>
    private async void Section_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not ContextSectionViewModel section)
        {
            return;
        }

        e.Handled = true;
        var deferral = e.GetDeferral();
        try
        {
            await ImportDroppedItemsAsync(e.DataView, ViewModel.GetAddTargetForSection(section.Key));
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Imports the files of a drop into the given target once it is ready. Folders and other
    /// non-file items are skipped; a drop without files only reports that it is not supported.
    /// </summary>
    private async Task ImportDroppedItemsAsync(DataPackageView dataView, ContextAddTarget target)
    {
        // Only StorageFile entries with a non-blank path are kept. Duplicates are removed without
        // regard to case, so "C:\A.pdf" and "c:\a.pdf" become one path.
        var filePaths = dataView.Contains(StandardDataFormats.StorageItems)
            ? (await dataView.GetStorageItemsAsync())
                .OfType<StorageFile>()
                .Select(file => file.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
        if (filePaths.Count == 0)
        {
            ViewModel.StatusText = "This drop type is not supported yet.";
            return;
        }

        // The readiness check runs only after files were found, so an unsupported drop never
        // triggers it.
        if (await EnsureDropTargetReadyAsync(target))
        {
            await ImportFilePathsToTargetAsync(filePaths, target);
        }
    }

    /// <summary>
    /// Selects the pressed item and, for the left button, stores the state a drag would need.
    /// </summary>
    private void ContextItem_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Nothing happens, not even selection, if the app root cannot be found.
        if (sender is not FrameworkElement element ||
            element.DataContext is not NorraVio.WinUI.Models.ContextItem item ||
            GetAppRoot() is not UIElement dragSourceRoot)
        {
            return;
        }

        var pointerProperties = e.GetCurrentPoint(element).Properties;
        // A right press selects and focuses the item but starts no drag and leaves the event
        // unhandled.
        if (pointerProperties.IsRightButtonPressed)
        {
            ViewModel.SelectItem(item);
            element.Focus(FocusState.Pointer);
            return;
        }

        if (!pointerProperties.IsLeftButtonPressed)
        {
            return;
        }

        ViewModel.SelectItem(item);
        element.Focus(FocusState.Pointer);

        var pointerPoint = e.GetCurrentPoint(element);
        _pendingDragItem = item;
        _pendingDragElement = element;
        _pendingDragPointerId = e.Pointer.PointerId;
        // The press position is stored twice: relative to the app root and relative to the pressed
        // element.
        _pendingDragRootPoint = e.GetCurrentPoint(dragSourceRoot).Position;
        _pendingDragAnchorPoint = pointerPoint.Position;
        _pendingDragElementOpacity = element.Opacity;
        _isInternalDragging = false;
        // Capturing the pointer keeps sending this pointer's events to the element even after it
        // moves outside.
        element.CapturePointer(e.Pointer);

        // Marking the press handled stops it from bubbling to parent elements.
        e.Handled = true;
    }

    /// <summary>
    /// Opens a double-tapped item based on its source kind. Notes open in a teacher note window.
    /// Files, scans and worksheets open through the view model. Any other kind opens the details
    /// view.
    /// </summary>
    private async void ContextItem_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not NorraVio.WinUI.Models.ContextItem item)
        {
            return;
        }

        ViewModel.SelectItem(item);
        HideActiveDetailFlyout();

        if (item.SourceKind == NorraVio.WinUI.Models.ContextSourceKind.Note)
        {
            OpenTeacherNoteWindow(item);
            ViewModel.StatusText = "Note opened.";
        }
        else if (item.SourceKind is
                 NorraVio.WinUI.Models.ContextSourceKind.File or
                 NorraVio.WinUI.Models.ContextSourceKind.Scan or
                 NorraVio.WinUI.Models.ContextSourceKind.Worksheet)
        {
            await ViewModel.OpenSelectedItemAsync();
        }
        else
        {
            OpenSelectedContextItemDetails("DoubleClickFallback");
        }

        e.Handled = true;
    }

    private void ContextItem_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not NorraVio.WinUI.Models.ContextItem item)
        {
            return;
        }

        // The item is selected and focused so later actions apply to it.
        ViewModel.SelectItem(item);
        element.Focus(FocusState.Pointer);
        // Left unhandled on purpose so the right-tap keeps routing to other handlers.
        e.Handled = false;
    }
}
