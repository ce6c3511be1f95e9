/*
 * Handles dragging and dropping on the shell page: files dropped from outside, context items
 * dragged within the app through a drag service with its own floating preview, and the layout of
 * the context and help panels as the available width changes. Every path that changes data (drop,
 * drag completion, add-file click) first resolves a ContextAddTarget and then awaits
 * EnsureContextDropTargetReadyAsync before calling ContextManager. The drag service handlers share
 * _activeContextDragItemId and _activeContextDragAnchor: DragStarted sets them, DragMoved relies
 * on them, and HideContextDragPreview clears them. Preview and teacher note windows are kept in
 * lists until their Closed event removes them.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Views.Windows;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Returns true only when the element focused in this page's XamlRoot is a TextBox, after
    /// selecting all of its text; any other focused element, or none, leaves the selection alone
    /// and returns false.
    /// </summary>
    private bool TrySelectAllFocusedText()
    {
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox textBox)
        {
            textBox.SelectAll();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each call opens a separate window, which stays in _worksheetPreviewWindows until its Closed
    /// handler removes it.
    /// </summary>
    private void OpenWorksheetPreview(WorksheetPreviewNavigationParameter parameter)
    {
        var window = new WorksheetPreviewWindow(parameter);
        _worksheetPreviewWindows.Add(window);

        window.Closed += (_, _) => _worksheetPreviewWindows.Remove(window);

        window.Activate();
    }

    /// <summary>
    /// An in-app context item takes precedence over files, so a package that carries both formats
    /// is offered as a Move. The status text names the add target of the rubric under the pointer,
    /// or Workspace when there is none. Any other data is set to None but still marked handled.
    /// </summary>
    private void ShellRoot_DragOver(object sender, DragEventArgs e)
    {
        var rubric = GetRubricFromDrop(e);
        if (HasContextItemId(e.DataView))
        {
            e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            ContextManager.StatusText = rubric is null
                ? "Drop here to move this item to Workspace for this session."
                : $"Drop here to move this item to {ContextManager.GetAddTargetForRubric(rubric.Key).DisplayName}.";
            e.Handled = true;
            return;
        }

        if (HasStorageItems(e.DataView))
        {
            e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            ContextManager.StatusText = rubric is null
                ? "Drop files here to add them to Workspace."
                : $"Drop files here to add them to {ContextManager.GetAddTargetForRubric(rubric.Key).DisplayName}.";
            e.Handled = true;
            return;
        }

        e.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        e.Handled = true;
    }

    private async void ShellRoot_Drop(object sender, DragEventArgs e)
    {
        // Marked handled before any await so the drop does not bubble on, and the deferral keeps
        // DataView valid while a sequence or lesson prompt is open; Complete sits in finally so
        // every path ends the drop.
        e.Handled = true;
        var deferral = e.GetDeferral();
        try
        {
            // The target comes from the rubric nearest the element under the drop point, or from
            // the default add target when no rubric is found.
            var target = GetRubricFromDrop(e) is { } rubric
                ? ContextManager.GetAddTargetForRubric(rubric.Key)
                : ContextManager.GetDefaultAddTarget();

            // This uses the same precedence as DragOver. Readiness is awaited before the id is
            // read, so a declined sequence or lesson prompt leaves the item where it was.
            if (HasContextItemId(e.DataView))
            {
                if (!await EnsureContextDropTargetReadyAsync(target))
                {
                    return;
                }

                // GetTextAsync reads the standard text format, not ContextItemIdDragFormat; an
                // empty or whitespace id is ignored.
                var itemId = await e.DataView.GetTextAsync();
                if (!string.IsNullOrWhiteSpace(itemId))
                {
                    ContextManager.MoveItemToTarget(itemId, target);
                }
                return;
            }

            if (!HasStorageItems(e.DataView))
            {
                return;
            }

            if (!await EnsureContextDropTargetReadyAsync(target))
            {
                return;
            }

            // If no paths resolve, nothing is imported; otherwise the imported items are added to
            // the same target the check approved.
            var paths = await GetDroppedFilePathsAsync(e);
            if (paths.Count > 0)
            {
                var importedItems = await FileIntakeService.ImportPathsAsync(paths, target);
                ContextManager.AddContextItemsToTarget(importedItems, target);
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// The clicked element's DataContext must be a ContextAddTarget, or nothing happens. Readiness
    /// is checked before the file picker opens.
    /// </summary>
    private async void AddFileToTarget_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ContextAddTarget target })
        {
            return;
        }

        if (!await EnsureContextDropTargetReadyAsync(target))
        {
            return;
        }

        var pickedItems = await FileIntakeService.PickFilesForContextAsync(target);
        ContextManager.AddContextItemsToTarget(pickedItems, target);
    }

    /// <summary>
    /// Unlike the add-file path, this runs no readiness check before it opens the note window for
    /// the target.
    /// </summary>
    private void NewTeacherNoteToTarget_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ContextAddTarget target })
        {
            return;
        }

        OpenTeacherNoteWindow(target);
    }

    /// <summary>
    /// Works like the preview windows: the window is listed until its Closed event fires.
    /// </summary>
    private void OpenTeacherNoteWindow(ContextAddTarget target)
    {
        var window = new TeacherNoteWindow(target);
        _teacherNoteWindows.Add(window);

        window.Closed += (_, _) => _teacherNoteWindows.Remove(window);

        window.Activate();
    }

    /// <summary>
    /// Only changes to IsOpen trigger a relayout, and the width is then read from
    /// MainNavigationArea.ActualWidth.
    /// </summary>
    private void SidePanel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ContextManagerViewModel.IsOpen))
        {
            UpdateContextPanelLayout();
        }
    }

    /// <summary>
    /// The new width is passed straight from the event arguments.
    /// </summary>
    private void MainNavigationArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateContextPanelLayout(e.NewSize.Width);
    }

    /// <summary>
    /// NaN means the caller passed no width, so ActualWidth is used. Overlay mode applies only for
    /// a positive width below ContextPanelDockThreshold, so a width of 0 (not yet measured) lays
    /// out as docked. With both panels open in overlay, they stack: the context panel in row 0 and
    /// AskTiaPanel in row 1.
    /// </summary>
    private void UpdateContextPanelLayout(double availableWidth = double.NaN)
    {
        var width = double.IsNaN(availableWidth) ? MainNavigationArea.ActualWidth : availableWidth;
        var isOverlay = width > 0 && width < ContextPanelDockThreshold;
        var dockBothInOverlay = ContextManager.IsOpen && HelpBot.IsOpen && isOverlay;

        Grid.SetRow(ContextPanel, 0);
        Grid.SetRowSpan(ContextPanel, dockBothInOverlay ? 1 : 2);
        ContextPanel.Margin = dockBothInOverlay
            ? new Thickness(12, 12, 12, 0)
            : new Thickness(0);

        Grid.SetRow(AskTiaPanel, dockBothInOverlay ? 1 : 0);
        Grid.SetRowSpan(AskTiaPanel, dockBothInOverlay ? 1 : 2);
        // Outside stacking, AskTiaPanel's right margin widens to 352 while the context panel is
        // open and docked, and is 12 otherwise.
        AskTiaPanel.Margin = dockBothInOverlay
            ? new Thickness(12, 6, 12, 12)
            : new Thickness(12, 12, ContextManager.IsOpen && !isOverlay ? 352 : 12, 12);

        if (ContextManager.IsOpen)
        {
            if (isOverlay)
            {
                ContextPanelColumn.Width = new GridLength(0);
                Grid.SetColumn(ContextPanel, 0);
                // When not stacked, the width is 38% of the available width, bounded. At width 800
                // that is 304, and the result is min(ContextPanelDockedWidth,
                // max(ContextPanelOverlayMinWidth, 304)). When stacked, it matches
                // AskTiaPanel.Width.
                ContextPanel.Width = dockBothInOverlay
                    ? AskTiaPanel.Width
                    : Math.Min(ContextPanelDockedWidth, Math.Max(ContextPanelOverlayMinWidth, width * 0.38));
                ContextPanel.HorizontalAlignment = HorizontalAlignment.Right;
                // In overlay the panel shares column 0 with the main content, so Z-index 20 draws
                // it on top. The docked branch resets this to 0.
                Canvas.SetZIndex(ContextPanel, 20);
            }
            else
            {
                Grid.SetColumn(ContextPanel, 1);
                ContextPanel.Width = double.NaN;
                ContextPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                ContextPanelColumn.Width = new GridLength(ContextPanelDockedWidth);
                Canvas.SetZIndex(ContextPanel, 0);
            }

            ContextPanel.Visibility = Visibility.Visible;
        }
        else
        {
            // When closed, the panel is collapsed, its column is zeroed and its properties are
            // reset to the docked defaults.
            ContextPanelColumn.Width = new GridLength(0);
            Grid.SetColumn(ContextPanel, 1);
            ContextPanel.Width = double.NaN;
            ContextPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            Canvas.SetZIndex(ContextPanel, 0);
            ContextPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The anchor is clamped to 8–260 horizontally and 8–120 vertically, and the preview width to
    /// 220–300. For example, an anchor X of 400 becomes 260 and a width of 150 becomes 220.
    /// </summary>
    private void ContextItemDragService_DragStarted(object? sender, ContextItemDragStartedEventArgs e)
    {
        _activeContextDragItemId = e.ItemId;
        _activeContextDragAnchor = new Point(
            Math.Clamp(e.AnchorPoint.X, 8, 260),
            Math.Clamp(e.AnchorPoint.Y, 8, 120));
        ContextDragPreview.Width = Math.Clamp(e.Width, 220, 300);
        ContextDragPreviewTitle.Text = e.DisplayName;
        ContextDragOverlay.Visibility = Visibility.Visible;
        MoveContextDragPreview(e.PointerPosition);
        ContextManager.StatusText = "Drag to a rubric or context field, then release.";
    }

    /// <summary>
    /// Events that arrive with no drag started are ignored. The target is resolved again on each
    /// move to keep the status text current.
    /// </summary>
    private void ContextItemDragService_DragMoved(object? sender, ContextItemDragMovedEventArgs e)
    {
        if (_activeContextDragItemId is null)
        {
            return;
        }

        MoveContextDragPreview(e.PointerPosition);
        var target = ResolveContextItemDropTarget(e.PointerPosition);
        ContextManager.StatusText = $"Release to move to {target.DisplayName}.";
    }

    /// <summary>
    /// The id is copied before HideContextDragPreview clears the field. The preview is hidden even
    /// when the move is then abandoned.
    /// </summary>
    private async void ContextItemDragService_DragCompleted(object? sender, ContextItemDragCompletedEventArgs e)
    {
        var itemId = _activeContextDragItemId;
        HideContextDragPreview();

        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        var target = ResolveContextItemDropTarget(e.PointerPosition);
        if (!await EnsureContextDropTargetReadyAsync(target))
        {
            return;
        }

        ContextManager.MoveItemToTarget(itemId, target);
    }

    /// <summary>
    /// A cancel updates the panel's status text and also posts an app-wide info message.
    /// </summary>
    private void ContextItemDragService_DragCanceled(object? sender, EventArgs e)
    {
        HideContextDragPreview();
        ContextManager.StatusText = "Context item move canceled.";
        App.Services.GetRequiredService<IAppStatusMessageService>().ShowInfo(
            "Context item move canceled.",
            "context-move",
            null,
            "Shell");
    }

    /// <summary>
    /// Subtracting the anchor keeps the grabbed point under the pointer. A pointer at (500,300)
    /// with an anchor of (40,20) places the preview at (460,280).
    /// </summary>
    private void MoveContextDragPreview(Point pointerPosition)
    {
        Canvas.SetLeft(ContextDragPreview, pointerPosition.X - _activeContextDragAnchor.X);
        Canvas.SetTop(ContextDragPreview, pointerPosition.Y - _activeContextDragAnchor.Y);
    }

    /// <summary>
    /// Clearing the id makes DragMoved ignore later events, and the anchor returns to (0,0).
    /// </summary>
    private void HideContextDragPreview()
    {
        ContextDragOverlay.Visibility = Visibility.Collapsed;
        _activeContextDragItemId = null;
        _activeContextDragAnchor = default;
    }

    /// <summary>
    /// Only a sequence target with no active sequence id, or a lesson target with no active lesson
    /// id, goes through a prompt helper, whose result decides whether the caller continues. All
    /// other targets return true at once.
    /// </summary>
    private async Task<bool> EnsureContextDropTargetReadyAsync(ContextAddTarget target)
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
    /// Shows a single-button dialog on this page's XamlRoot and completes when it closes.
    /// </summary>
    private async Task ShowContextDropMessageDialogAsync(string title, string body)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.WrapWholeWords,
                Text = body
            },
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Hit-tests the point in ShellRoot's coordinates and checks the elements in the order
    /// returned. Elements inside the drag overlay are skipped, so the preview under the pointer
    /// never becomes the target. For each element, a rubric ancestor wins over a section, which
    /// wins over the Sources drop tag. The first match returns, and the default target is used
    /// otherwise.
    /// </summary>
    private ContextAddTarget ResolveContextItemDropTarget(Point point)
    {
        foreach (var element in VisualTreeHelper.FindElementsInHostCoordinates(point, ShellRoot))
        {
            if (element is null || IsInContextDragOverlay(element))
            {
                continue;
            }

            if (FindRubricInAncestors(element) is { } rubric)
            {
                return ContextManager.GetAddTargetForRubric(rubric.Key);
            }

            if (FindSectionInAncestors(element) is { } section)
            {
                return ContextManager.GetAddTargetForSection(section.Key);
            }

            if (FindMaterialDropTargetInAncestors(element))
            {
                // The material drop zone maps to the rubric keyed "Sources".
                return ContextManager.GetAddTargetForRubric("Sources");
            }
        }

        return ContextManager.GetDefaultAddTarget();
    }

    /// <summary>
    /// Walks up the visual parents; the nearest element whose DataContext is a section view model
    /// wins, and reaching the root returns null.
    /// </summary>
    private static ContextSectionViewModel? FindSectionInAncestors(DependencyObject current)
    {
        while (current is not null)
        {
            if (current is FrameworkElement { DataContext: ContextSectionViewModel section })
            {
                return section;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static ContextRubricViewModel? FindRubricInAncestors(DependencyObject current)
    {
        while (current is not null)
        {
            if (current is FrameworkElement { DataContext: ContextRubricViewModel rubric })
            {
                return rubric;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// The tag is compared case-insensitively against MaterialSourcesDropTargetTag.
    /// </summary>
    private static bool FindMaterialDropTargetInAncestors(DependencyObject current)
    {
        while (current is not null)
        {
            if (current is FrameworkElement { Tag: string tag } &&
                string.Equals(tag, MaterialSourcesDropTargetTag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Matches by reference identity, so only the overlay element itself or its descendants count.
    /// </summary>
    private bool IsInContextDragOverlay(DependencyObject current)
    {
        while (current is not null)
        {
            if (ReferenceEquals(current, ContextDragOverlay))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Contains is checked first, then AvailableFormats is scanned case-insensitively, so a format
    /// name that differs only in case still matches.
    /// </summary>
    private static bool HasStorageItems(global::Windows.ApplicationModel.DataTransfer.DataPackageView dataView)
    {
        return dataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
               || dataView.AvailableFormats.Any(format => string.Equals(
                   format,
                   global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems,
                   StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasContextItemId(global::Windows.ApplicationModel.DataTransfer.DataPackageView dataView)
    {
        return dataView.Contains(ContextItemIdDragFormat)
               || dataView.AvailableFormats.Any(format => string.Equals(format, ContextItemIdDragFormat, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts from OriginalSource, the element actually hit rather than the sender, so the nearest
    /// rubric ancestor wins. A source that is not a DependencyObject yields null.
    /// </summary>
    private static ContextRubricViewModel? GetRubricFromDrop(DragEventArgs e)
    {
        var current = e.OriginalSource as DependencyObject;
        while (current is not null)
        {
            if (current is FrameworkElement { DataContext: ContextRubricViewModel rubric })
            {
                return rubric;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
