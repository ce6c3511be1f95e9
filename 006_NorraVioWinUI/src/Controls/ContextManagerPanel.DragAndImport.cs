/*
 * Handles keyboard, pointer and drag-and-drop input on context rows, keeps the item menus in step
 * with the selection, and runs the open, scan-import and processing commands for the panel. A
 * pointer gesture stays a pending drag until it moves 6 units from its pending start point.
 * StartInternalDrag then dims the row and hands the item to ContextItemDragService, later moves,
 * releases or cancels go to that service, and CleanupInternalDrag resets the shared pending-drag
 * fields. DragOver accepts context-item IDs as a Move, accepts storage items as a Copy, and
 * refuses anything else. Scan import goes from scanner launch to a confirm dialog, a
 * pick-and-cache step, an ImportedResourceRequest with placement fallback and active context IDs,
 * ResourceImportService, and finally the view model.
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

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    /// <summary>
    /// Each key first selects the row's item, because OpenSelectedItemAsync, EjectSelectedItem and
    /// the flyout Opening handlers all read ViewModel.SelectedItem rather than the row. Enter opens
    /// the item, Delete ejects it from context, and the Application key shows the row's flyout. Any
    /// other key is left unhandled.
    /// </summary>
    private async void ContextItem_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Senders without a ContextItem DataContext return without setting Handled, so the key
        // keeps routing.
        if (sender is not FrameworkElement element || element.DataContext is not ContextItem item)
        {
            return;
        }

        if (e.Key == VirtualKey.Enter)
        {
            ViewModel.SelectItem(item);
            await OpenSelectedItemAsync();
            e.Handled = true;
            return;
        }

        // Delete removes only the current context entry. The underlying file or
        // note remains available through Delete stored item when the teacher
        // explicitly chooses that full deletion workflow.
        if (e.Key == VirtualKey.Delete)
        {
            // This returns without setting Handled, so Delete reaches the focused text editor
            // instead of ejecting the row.
            if (DeleteIsOwnedByFocusedEditor(element.XamlRoot))
            {
                return;
            }

            ViewModel.SelectItem(item);
            ViewModel.EjectSelectedItem();
            e.Handled = true;
            return;
        }

        if (e.Key == VirtualKey.Application)
        {
            ViewModel.SelectItem(item);
            element.ContextFlyout?.ShowAt(element);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks from the focused element up through its visual parents, so focus inside the template
    /// of one of the listed editors also counts. It returns false when there is no XamlRoot or
    /// nothing has focus.
    /// </summary>
    private static bool DeleteIsOwnedByFocusedEditor(XamlRoot? xamlRoot)
    {
        if (xamlRoot is null)
        {
            return false;
        }

        // Delete is an editing command in text-entry fields and must never
        // remove the selected context row while one of them has focus.
        DependencyObject? focused = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
        while (focused is not null)
        {
            // An editable ComboBox counts as an editor. A non-editable one does not, so Delete
            // still ejects the row while it has focus.
            if (focused is TextBox or RichEditBox or PasswordBox or NumberBox or AutoSuggestBox ||
                (focused is ComboBox comboBox && comboBox.IsEditable))
            {
                return true;
            }

            focused = VisualTreeHelper.GetParent(focused);
        }

        return false;
    }

    /// <summary>
    /// Runs only for the pointer recorded as the pending drag pointer. Positions are taken relative
    /// to the app root so they compare with _pendingDragRootPoint and match the coordinates passed
    /// to the drag service.
    /// </summary>
    private void ContextItem_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!IsPendingPointer(e) || GetAppRoot() is not UIElement appRoot)
        {
            return;
        }

        Point rootPosition = e.GetCurrentPoint(appRoot).Position;
        if (!_isInternalDragging)
        {
            double deltaX = rootPosition.X - _pendingDragRootPoint.X;
            double deltaY = rootPosition.Y - _pendingDragRootPoint.Y;
            // Example: moving from (100,100) to (104,104) gives about 5.66, which stays pending.
            // Moving to (105,104) gives about 6.40, which starts the drag.
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) < 6)
            {
                return;
            }

            // Once _isInternalDragging is set, later moves skip the threshold test and go straight
            // to Move.
            StartInternalDrag(rootPosition);
        }

        ContextItemDragService.Move(rootPosition);
        e.Handled = true;
    }

    /// <summary>
    /// A release always ends the gesture, but only a drag that actually started is completed at the
    /// release point. A press-and-release that moved less than 6 units is just cleaned up, and the
    /// event is still marked handled.
    /// </summary>
    private void ContextItem_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!IsPendingPointer(e))
        {
            return;
        }

        if (_isInternalDragging && GetAppRoot() is UIElement appRoot)
        {
            ContextItemDragService.Complete(e.GetCurrentPoint(appRoot).Position);
        }

        CleanupInternalDrag(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// Canceling and losing capture both route to CancelInternalDrag, which does not check the
    /// pointer id. Either one clears the pending drag and restores the row.
    /// </summary>
    private void ContextItem_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        CancelInternalDrag(e.Pointer);
    }

    private void ContextItem_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        CancelInternalDrag(e.Pointer);
    }

    /// <summary>
    /// Returns early if the pending item or element was already cleared. Setting
    /// _isInternalDragging here makes later PointerMoved calls skip the threshold. The row is
    /// dimmed to 0.45, and CleanupInternalDrag later restores the saved opacity. The service
    /// receives the root point, the grab anchor and the row's current size.
    /// </summary>
    private void StartInternalDrag(Point rootPoint)
    {
        if (_pendingDragItem is null || _pendingDragElement is null)
        {
            return;
        }

        HideActiveDetailFlyout();
        _isInternalDragging = true;
        _pendingDragElement.Opacity = 0.45;
        ContextItemDragService.Start(
            _pendingDragItem.Id,
            _pendingDragItem.DisplayName,
            rootPoint,
            _pendingDragAnchorPoint,
            _pendingDragElement.ActualWidth,
            _pendingDragElement.ActualHeight);
    }

    /// <summary>
    /// The section is taken from the nearest visual ancestor of the element under the pointer. With
    /// no section the message names Workspace. Context-item IDs are tested before storage items, so
    /// a package carrying both is treated as a move. With neither, the drop is refused and
    /// StatusText is left unchanged.
    /// </summary>
    private void HandleDragOver(DragEventArgs e)
    {
        ContextSectionViewModel? target = GetSectionFromDrop(e);
        string targetName = target?.Title ?? "Workspace";

        if (HasContextItemId(e.DataView))
        {
            e.AcceptedOperation = DataPackageOperation.Move;
            // Over the materials section the message describes creating a material rather than
            // moving the item.
            ViewModel.StatusText = target is not null && IsMaterialsSection(target)
                ? "Drop here to create a material from this context item."
                : $"Drop here to move this context item to {targetName}.";
            return;
        }

        if (HasStorageItems(e.DataView))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            ViewModel.StatusText = $"Drop files here to import them to {targetName}.";
            return;
        }

        e.AcceptedOperation = DataPackageOperation.None;
    }

    /// <summary>
    /// Contains is backed by a case-insensitive scan of AvailableFormats, so a format name that
    /// differs only in letter case still matches.
    /// </summary>
    private static bool HasStorageItems(DataPackageView dataView)
    {
        return dataView.Contains(StandardDataFormats.StorageItems) ||
               dataView.AvailableFormats.Any(format => string.Equals(format, StandardDataFormats.StorageItems, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// All three pending fields must agree. A cleared item or element rejects the event even when
    /// the pointer id matches.
    /// </summary>
    private bool IsPendingPointer(PointerRoutedEventArgs e)
    {
        return _pendingDragPointerId == e.Pointer.PointerId && _pendingDragItem is not null && _pendingDragElement is not null;
    }

    /// <summary>
    /// The service is canceled only if the drag had passed the threshold. The local state is reset
    /// in both cases.
    /// </summary>
    private void CancelInternalDrag(Pointer pointer)
    {
        if (_isInternalDragging)
        {
            ContextItemDragService.Cancel();
        }

        CleanupInternalDrag(pointer);
    }

    /// <summary>
    /// The element and its saved opacity are read before the fields are cleared, so the row can
    /// still be restored. The saved opacity resets to 1 for the next gesture, and pointer capture
    /// is released on that element.
    /// </summary>
    private void CleanupInternalDrag(Pointer pointer)
    {
        FrameworkElement? element = _pendingDragElement;
        double elementOpacity = _pendingDragElementOpacity;
        _pendingDragItem = null;
        _pendingDragElement = null;
        _pendingDragPointerId = null;
        _isInternalDragging = false;
        _pendingDragElementOpacity = 1;
        if (element is not null)
        {
            element.Opacity = elementOpacity;
            element.ReleasePointerCapture(pointer);
        }
    }

    /// <summary>
    /// Returns null when there is no current window or it has no content, and the pointer handlers
    /// then do nothing.
    /// </summary>
    private static UIElement? GetAppRoot()
    {
        return App.CurrentWindow?.Content;
    }

    private static bool HasContextItemId(DataPackageView dataView)
    {
        // Same case-insensitive fallback as HasStorageItems, applied to the panel's own drag
        // format.
        return dataView.Contains(ContextItemIdDragFormat) ||
               dataView.AvailableFormats.Any(format => string.Equals(format, ContextItemIdDragFormat, StringComparison.OrdinalIgnoreCase));
    }

    private static ContextRubricViewModel? GetRubricFromSender(object sender)
    {
        return sender is FrameworkElement element ? element.DataContext as ContextRubricViewModel : null;
    }

    /// <summary>
    /// The first ancestor, starting at the element under the pointer, whose DataContext is a rubric
    /// wins. If none is found the result is null.
    /// </summary>
    private static ContextRubricViewModel? GetRubricFromDrop(DragEventArgs e)
    {
        DependencyObject? current = e.OriginalSource as DependencyObject;
        while (current is not null)
        {
            if (current is FrameworkElement element && element.DataContext is ContextRubricViewModel rubric)
            {
                return rubric;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static ContextSectionViewModel? GetSectionFromSender(object sender)
    {
        return sender is FrameworkElement element ? element.DataContext as ContextSectionViewModel : null;
    }

    /// <summary>
    /// The innermost section wins when sections are nested, and the result is null when the pointer
    /// is outside every section.
    /// </summary>
    private static ContextSectionViewModel? GetSectionFromDrop(DragEventArgs e)
    {
        DependencyObject? current = e.OriginalSource as DependencyObject;
        while (current is not null)
        {
            if (current is FrameworkElement element && element.DataContext is ContextSectionViewModel section)
            {
                return section;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static bool IsMaterialsSection(ContextSectionViewModel section)
    {
        // The key comparison ignores case, so "Materials" and "MATERIALS" both match.
        return string.Equals(section.Key, "materials", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Open note windows are held in _teacherNoteWindows and dropped when each one closes. Several
    /// windows may be open at once.
    /// </summary>
    private void OpenTeacherNoteWindow(ContextAddTarget target)
    {
        var window = new Views.Windows.TeacherNoteWindow(target);
        _teacherNoteWindows.Add(window);
        window.Closed += (_, _) => _teacherNoteWindows.Remove(window);
        window.Activate();
    }

    /// <summary>
    /// Same lifetime handling as the overload above, but the window opens an existing note item.
    /// </summary>
    private void OpenTeacherNoteWindow(ContextItem item)
    {
        var window = new Views.Windows.TeacherNoteWindow(item);
        _teacherNoteWindows.Add(window);
        window.Closed += (_, _) => _teacherNoteWindows.Remove(window);
        window.Activate();
    }

    /// <summary>
    /// Enabled states and tooltips are recomputed every time the menu opens, so they reflect the
    /// selection at that moment.
    /// </summary>
    private void MoreActionsFlyout_Opening(object sender, object e)
    {
        // The command strip is deliberately compact. Its explicit More menu
        // must mirror the right-click actions without changing their command paths.
        ProcessOrResumeMenuItem.IsEnabled = ViewModel.CanActivateOrProcessSelectedItem || ViewModel.CanProcessSelectedAudio;
        ClearContextMenuItem.IsEnabled = ViewModel.CanClearContext;
        UndoClearMenuItem.IsEnabled = ViewModel.CanUndoClear;
        AddToWorksheetMenuItem.IsEnabled = ViewModel.CanAddSelectedItemToCurrentWorksheet;
        ToolTipService.SetToolTip(AddToWorksheetMenuItem, ViewModel.AddToCurrentWorksheetTooltip);
        CreateMaterialsFromSourceMenuItem.IsEnabled = ViewModel.CanCreateMaterialsFromSelectedSource;
        ToolTipService.SetToolTip(CreateMaterialsFromSourceMenuItem, ViewModel.CreateMaterialsFromSelectedSourceTooltip);
        AttachToLessonPhaseMenuItem.IsEnabled = ViewModel.CanAttachSelectedItemToCurrentLessonPhase;
        ToolTipService.SetToolTip(AttachToLessonPhaseMenuItem, ViewModel.AttachToCurrentLessonPhaseTooltip);
        CopyToMenuItem.IsEnabled = ViewModel.CanCopySelectedItemToTarget;
        ToolTipService.SetToolTip(CopyToMenuItem, ViewModel.CopyToTargetTooltip);
        DeleteStoredItemMenuItem.IsEnabled = ViewModel.CanDeleteSelectedItem;
    }

    /// <summary>
    /// Items are matched by their Tag string. Only direct MenuFlyoutItem children are visited, so
    /// separators and submenus are skipped. An untagged or unknown item keeps its current
    /// IsEnabled.
    /// </summary>
    private void ContextItemMenuFlyout_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout flyout)
        {
            return;
        }

        foreach (MenuFlyoutItem item in flyout.Items.OfType<MenuFlyoutItem>())
        {
            string id = (item.Tag as string) ?? string.Empty;
            item.IsEnabled = id switch
            {
                "Open" => ViewModel.CanEditSelectedItem,
                "Include" => ViewModel.HasSelectedItem,
                "UseOnly" => ViewModel.HasSelectedItem,
                "Ignore" => ViewModel.HasSelectedItem,
                "PauseResume" => ViewModel.CanTogglePauseSelectedItem,
                "Process" => ViewModel.CanProcessSelectedArea,
                "Reprocess" => ViewModel.CanReprocessSelectedItem || ViewModel.CanProcessSelectedAudio,
                "CreateMaterialsFromSource" => ViewModel.CanCreateMaterialsFromSelectedSource,
                "PrepareSequence" => ViewModel.SelectedItem?.ScopeKind == ContextScopeKind.Sequence && ViewModel.SelectedItem.HasUsablePromptText,
                "AddToWorksheet" => ViewModel.CanAddSelectedItemToCurrentWorksheet,
                "AttachToLessonPhase" => ViewModel.CanAttachSelectedItemToCurrentLessonPhase,
                "CopyTo" => ViewModel.CanCopySelectedItemToTarget,
                "Rename" => ViewModel.CanRenameSelectedItem,
                "Remove" => ViewModel.CanEjectSelectedItem,
                "Delete" => ViewModel.CanDeleteSelectedItem,
                "Details" => ViewModel.HasSelectedItem,
                _ => item.IsEnabled
            };

            // The label follows the paused state, so the same entry reads Resume or Pause.
            if ((item.Tag as string) == "PauseResume")
            {
                item.Text = ViewModel.SelectedItem?.AvailabilityState == ContextAvailabilityState.Paused
                    ? "Resume"
                    : "Pause for this session";
            }

            if ((item.Tag as string) == "Process")
            {
                item.Visibility = ViewModel.CanProcessSelectedArea ? Visibility.Visible : Visibility.Collapsed;
            }

            // The Reprocess entry is hidden only when its label starts with "Process" and the area
            // Process entry is already visible, so two Process entries never show together.
            // Example: the label "Process image" with an area process available collapses this
            // entry, while the label "Reprocess" keeps it visible.
            if ((item.Tag as string) == "Reprocess")
            {
                item.Text = ViewModel.ProcessOrReprocessSelectedLabel;
                item.Visibility = ViewModel.ProcessOrReprocessSelectedLabel.StartsWith("Process", StringComparison.OrdinalIgnoreCase)
                    && ViewModel.CanProcessSelectedArea
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Tags not listed get a null tooltip, which clears any tooltip left from an earlier
            // opening.
            ToolTipService.SetToolTip(item, (item.Tag as string) switch
            {
                "AddToWorksheet" => ViewModel.AddToCurrentWorksheetTooltip,
                "CreateMaterialsFromSource" => ViewModel.CreateMaterialsFromSelectedSourceTooltip,
                "PrepareSequence" => "Review and classify Sequence source sections before worksheet generation.",
                "AttachToLessonPhase" => ViewModel.AttachToCurrentLessonPhaseTooltip,
                "CopyTo" => ViewModel.CopyToTargetTooltip,
                "Process" => ViewModel.CanProcessSelectedArea ? "Process the whole image or select areas first." : "Available for teacher-context PNG, JPEG, or WebP images.",
                "Reprocess" => ViewModel.CanReprocessSelectedItem || ViewModel.CanProcessSelectedAudio ? "Run processing again for this item." : "Available after an item can be safely processed.",
                _ => null
            });
        }
    }

    private async void OpenContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedItemAsync();
    }

    /// <summary>
    /// Notes open in a TeacherNoteWindow inside the app. Every other source kind is opened by the
    /// view model.
    /// </summary>
    private async Task OpenSelectedItemAsync()
    {
        if (ViewModel.SelectedItem?.SourceKind == ContextSourceKind.Note)
        {
            OpenTeacherNoteWindow(ViewModel.SelectedItem);
            ViewModel.StatusText = "Note opened.";
            return;
        }

        await ViewModel.OpenSelectedItemAsync();
    }

    /// <summary>
    /// With no selection the method sets a status message instead of opening a window. Each call
    /// opens a new details window.
    /// </summary>
    private void OpenSelectedContextItemDetails(string trigger)
    {
        ContextItem? item = ViewModel.SelectedItem;
        if (item is null)
        {
            ViewModel.StatusText = "Select an item first.";
            return;
        }

        var window = new Views.Windows.ContextItemDetailsWindow(item);
        window.Activate();
        ViewModel.StatusText = "Details opened.";
    }

    /// <summary>
    /// Paths from the picker go straight to the shared path import, which receives whatever list
    /// the picker returns.
    /// </summary>
    private async Task ImportPickedFilesToTargetAsync(ContextAddTarget target)
    {
        IReadOnlyList<string> filePaths = await FileIntakeService.PickFilePathsAsync();
        await ImportFilePathsToTargetAsync(filePaths, target);
    }

    /// <summary>
    /// The target is resolved before the scanner is launched. The launch result only decides
    /// whether the dialog offers "Open scanner again", so the dialog still appears when the launch
    /// fails. A canceled dialog, no picked file, an error message or a blank cached path each set a
    /// status and stop before import.
    /// </summary>
    private async Task AddScanToTargetAsync(ContextAddTarget requestedTarget)
    {
        ContextAddTarget target = ResolveSafeScanTarget(requestedTarget);
        _ = requestedTarget;

        bool scannerLaunched = await ScanImportService.TryLaunchScannerAppAsync();
        if (!await ConfirmChooseScannedFileAsync(scannerLaunched))
        {
            ViewModel.StatusText = "Scan import canceled.";
            return;
        }

        ScanImportCacheResult? scan = await ScanImportService.PickAndCacheScanFileAsync();
        if (scan is null)
        {
            ViewModel.StatusText = "No scan file selected.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(scan.ErrorMessage) || string.IsNullOrWhiteSpace(scan.CachedPath))
        {
            ViewModel.StatusText = scan.ErrorMessage ?? "The scanned file could not be imported.";
            return;
        }

        await ImportCachedScanToTargetAsync(scan, target);
    }

    /// <summary>
    /// The placement fallback runs before the active IDs are copied. A placement without an active
    /// container becomes Workspace, and the fallback message replaces the normal success text. A
    /// failed import shows its first warning, or a generic message when there are no warnings.
    /// </summary>
    private async Task ImportCachedScanToTargetAsync(ScanImportCacheResult scan, ContextAddTarget target)
    {
        var request = new ImportedResourceRequest
        {
            FilePath = scan.CachedPath ?? string.Empty,
            TitleOverride = scan.DisplayName,
            Type = ImportedResourceType.Source,
            Placement = GetDefaultPlacement(target),
            Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
            IncludeMediaAssets = true
        };
        string? fallbackMessage = ApplyUnavailablePlacementFallback(request);
        ApplyActiveContextIds(request);

        ImportedResource imported = await ResourceImportService.ImportAsync(request);
        if (imported.Status == ImportedResourceStatus.Failed)
        {
            ViewModel.StatusText = imported.Warnings.FirstOrDefault() ?? "The scanned file could not be imported.";
            return;
        }

        // The target comes from the placement the import actually used, which can differ from the
        // requested target after a fallback.
        ContextAddTarget resultTarget = ResolveTargetForPlacement(imported.Placement, target);
        ViewModel.AddImportedResourceToTarget(imported, resultTarget);

        // OCR is intentionally explicit, so the teacher starts text reading with Process.
        ViewModel.StatusText = !string.IsNullOrWhiteSpace(fallbackMessage)
            ? fallbackMessage
            : "Scan added. Use Process to read the text.";
    }

    /// <summary>
    /// The secondary button exists only after a successful launch. Choosing it relaunches the
    /// scanner and shows the dialog again recursively, so the teacher can reopen the scanner any
    /// number of times. Close or dismiss returns false.
    /// </summary>
    private async Task<bool> ConfirmChooseScannedFileAsync(bool scannerLaunched)
    {
        var confirmation = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Choose a scanned file",
            Content =
                "Save the scan to Pictures or a Downloads folder first if you have not already. " +
                "Then choose that file with the next File Explorer window. No file is copied until you choose one.",
            PrimaryButtonText = "Choose scanned file",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary
        };

        if (scannerLaunched)
        {
            confirmation.SecondaryButtonText = "Open scanner again";
        }

        ContentDialogResult result = await confirmation.ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            await ScanImportService.TryLaunchScannerAppAsync();
            return await ConfirmChooseScannedFileAsync(true);
        }

        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The checks run in order. An item already processing returns false with an audio, video or
    /// generic message. Items the view model cannot reprocess return false. Event items report
    /// success without any work. Items without a file path return false. commandSource is passed as
    /// the reprocess reason.
    /// </summary>
    public async Task<bool> ProcessImportedItemAsync(ContextItem item, string commandSource)
    {
        string scopeSuffix = item.ScopeKind switch
        {
            ContextScopeKind.Session => "Session",
            ContextScopeKind.Sequence => "Sequence",
            ContextScopeKind.Lesson => "Lesson",
            _ => "Workspace"
        };

        if (item.ProcessingState == ContextProcessingState.Processing)
        {
            ViewModel.StatusText = ContextManagerViewModel.IsTeacherContextAudioCandidate(item)
                ? "Creating transcript. Fast voice notes may finish quickly; longer recordings can take a moment. Check the details if this stays here."
                : item.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true
                    ? "Preparing video frames. Fast clips may finish quickly; longer videos can take a moment. Check the details if this stays here."
                : "Processing is already running.";
            return false;
        }

        if (!ContextManagerViewModel.CanReprocessItem(item))
        {
            ViewModel.StatusText = "This context item cannot be processed right now.";
            return false;
        }

        if (item.SourceKind == ContextSourceKind.Event)
        {
            ViewModel.StatusText = "Processed event.";
            return true;
        }

        string? filePath = item.FilePath;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            ViewModel.StatusText = "This item needs a local file path before it can be processed.";
            return false;
        }

        // The view model runs the processing, moves the item through its processing states and
        // sets the status; the result tells whether the text can be used.
        return await ViewModel.ReprocessItemAsync(item, reason: commandSource);
    }

    /// <summary>
    /// A Sequence target with no active sequence ID, or a Lesson target with no active lesson ID,
    /// is passed to its ensure step. Any other target is ready at once.
    /// </summary>
    private async Task<bool> EnsureDropTargetReadyAsync(ContextAddTarget target)
    {
        if (target.ScopeKind == ContextScopeKind.Sequence && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
        {
            return await EnsureSequenceDropTargetReadyAsync();
        }

        if (target.ScopeKind == ContextScopeKind.Lesson && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId))
        {
            return await EnsureLessonDropTargetReadyAsync();
        }

        return true;
    }

    /// <summary>
    /// A single OK dialog on this panel's XamlRoot. The method waits until the dialog is closed.
    /// </summary>
    private async Task ShowMessageDialogAsync(string title, string body)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = body,
            CloseButtonText = "OK"
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// All three IDs are copied whatever the placement, including blank ones.
    /// </summary>
    private void ApplyActiveContextIds(ImportedResourceRequest request)
    {
        request.ClassroomId = ActiveTeachingContextService.ActiveClassroomId;
        request.SequenceId = ActiveTeachingContextService.ActiveSequenceId;
        request.LessonId = ActiveTeachingContextService.ActiveLessonId;
    }

    /// <summary>
    /// Only the requested placement is tested, so at most one fallback applies. Example: Sequence
    /// with a blank ActiveSequenceId becomes Workspace and returns the Sequence message. Lesson
    /// with an active lesson stays unchanged and returns null.
    /// </summary>
    private string ApplyUnavailablePlacementFallback(ImportedResourceRequest request)
    {
        if (request.Placement == ImportedResourcePlacement.Classroom && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveClassroomId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Classroom was available.";
        }

        if (request.Placement == ImportedResourcePlacement.Sequence && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveSequenceId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Sequence was available.";
        }

        if (request.Placement == ImportedResourcePlacement.Lesson && string.IsNullOrWhiteSpace(ActiveTeachingContextService.ActiveLessonId))
        {
            request.Placement = ImportedResourcePlacement.Workspace;
            return "Material added to Workspace because no Lesson was available.";
        }

        return null;
    }
}
