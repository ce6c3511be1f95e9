/*
 * Shows the sequence list, activating and loading the view model when the page loads and
 * deactivating it on unload, and opens the create or edit pages through the shell navigation
 * service. It also reorders sequences by dragging a row's handle. A press stores a pending drag in
 * the shared fields and captures the pointer. Moving beyond a small distance starts the drag,
 * which shows a floating preview and a drop line on an overlay. Release turns the pointer position
 * into a target index for ViewModel.MoveSequence, while cancel or capture loss just resets state.
 * All drag positions are measured in SequenceRoot coordinates.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class SequencePage : Page
{
    /// <summary>
    /// Straight-line distance the pointer must travel from the press point before a press becomes a
    /// drag; shorter moves leave the list untouched on release.
    /// </summary>
    private const double SequenceDragStartThreshold = 6d;

    /// <summary>
    /// Pending-drag state, set by the handle's press and reset only in CleanupSequenceDrag;
    /// IsPendingSequencePointer needs the item, element and pointer id all set.
    /// </summary>
    private SequenceListItem? _pendingDragItem;
    private FrameworkElement? _pendingDragElement;
    private uint? _pendingDragPointerId;
    private Point _pendingDragStartPoint;
    /// <summary>
    /// Offset of the press inside the dragged row, so the preview keeps the same point under the
    /// pointer.
    /// </summary>
    private Point _pendingDragAnchorPoint;
    private bool _isSequenceDragging;
    /// <summary>
    /// Row opacity before the drag dims it, restored during cleanup.
    /// </summary>
    private double _pendingDragElementOpacity = 1d;

    public SequenceViewModel ViewModel { get; }
    private ShellNavigationService NavigationService { get; }

    public SequencePage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<SequenceViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        DataContext = ViewModel;
        Loaded += SequencePage_Loaded;
        Unloaded += SequencePage_Unloaded;
    }

    /// <summary>
    /// Activate runs before the awaited load, and the handler is async void because it is an event
    /// handler.
    /// </summary>
    private async void SequencePage_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Activate();
        await ViewModel.LoadAsync();
    }

    private void SequencePage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.Deactivate();
    }

    private void NewSequence_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.NavigateToNewSequence(null);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshAsync();
    }

    private void SequenceList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not SequenceListItem item)
        {
            return;
        }

        // The sequence is selected in the view model before navigating with its id.
        ViewModel.SelectSequence(item.Sequence);
        NavigationService.NavigateToEditSequence(item.Id);
    }

    private void SequenceDragHandle_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not SequenceListItem item)
        {
            return;
        }

        if (!e.GetCurrentPoint(element).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var rootPoint = e.GetCurrentPoint(SequenceRoot).Position;
        // The whole list row is preferred as the drag element, so dimming and the anchor use the
        // row; the handle itself is used only if no container is found.
        var dragElement = SequenceList.ContainerFromItem(item) as FrameworkElement ?? element;

        _pendingDragItem = item;
        _pendingDragElement = dragElement;
        _pendingDragPointerId = e.Pointer.PointerId;
        _pendingDragStartPoint = rootPoint;
        _pendingDragAnchorPoint = ResolveDragAnchor(rootPoint, dragElement);
        _pendingDragElementOpacity = dragElement.Opacity;
        _isSequenceDragging = false;
        // Capturing keeps move and release events coming to this handle while the pointer leaves
        // it; marking the event handled stops further routing of the press.
        element.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void SequenceDragHandle_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!IsPendingSequencePointer(e))
        {
            return;
        }

        var rootPoint = e.GetCurrentPoint(SequenceRoot).Position;
        if (!_isSequenceDragging)
        {
            var deltaX = rootPoint.X - _pendingDragStartPoint.X;
            var deltaY = rootPoint.Y - _pendingDragStartPoint.Y;
            // For example a move of (3, 4) is 5 units and is ignored, while (6, 0) reaches the
            // threshold and starts the drag.
            if (Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY)) < SequenceDragStartThreshold)
            {
                return;
            }

            StartSequenceDrag(rootPoint);
        }

        MoveSequenceDragPreview(rootPoint);
        // The drop slot is recomputed on every move so the line tracks the pointer.
        ShowDropIndicator(ResolveDropIndex(rootPoint));
        ViewModel.StatusText = "Release to place the sequence.";
        e.Handled = true;
    }

    private void SequenceDragHandle_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!IsPendingSequencePointer(e))
        {
            return;
        }

        if (_isSequenceDragging)
        {
            // A reorder is applied only after the threshold was crossed; a short press-release
            // just clears the pending state.
            CompleteSequenceDrag(e.GetCurrentPoint(SequenceRoot).Position);
        }

        CleanupSequenceDrag(e.Pointer);
        e.Handled = true;
    }

    private void SequenceDragHandle_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        CancelSequenceDrag(e.Pointer);
    }

    private void SequenceDragHandle_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        CancelSequenceDrag(e.Pointer);
    }

    private void StartSequenceDrag(Point rootPoint)
    {
        if (_pendingDragItem is null || _pendingDragElement is null)
        {
            return;
        }

        _isSequenceDragging = true;
        _pendingDragElement.Opacity = 0.45d;
        // Preview width follows the row but is held to 280–760, so a 200-wide row gives 280 and a
        // 900-wide row gives 760.
        SequenceDragPreview.Width = Math.Clamp(
            _pendingDragElement.ActualWidth,
            280d,
            760d);
        SequenceDragPreviewTitle.Text = _pendingDragItem.Title;
        SequenceDragPreviewContext.Text = _pendingDragItem.SchoolYearTermText;
        SequenceDragOverlay.Visibility = Visibility.Visible;
        SequenceDropIndicator.Visibility = Visibility.Visible;
        MoveSequenceDragPreview(rootPoint);
        ShowDropIndicator(ResolveDropIndex(rootPoint));
        ViewModel.StatusText = "Drag up or down, then release.";
    }

    private void CompleteSequenceDrag(Point rootPoint)
    {
        if (_pendingDragItem is null)
        {
            return;
        }

        var fromIndex = ViewModel.SequenceCards.IndexOf(_pendingDragItem);
        var dropIndex = ResolveDropIndex(rootPoint);
        // dropIndex counts slots before the item is removed, so moving downward shifts by one.
        // With 5 items, dragging index 1 to slot 4 gives toIndex 3; slot 5 (end) gives 4.
        var toIndex = dropIndex > fromIndex ? dropIndex - 1 : dropIndex;
        toIndex = Math.Clamp(toIndex, 0, Math.Max(0, ViewModel.SequenceCards.Count - 1));

        // fromIndex is -1 when the dragged item is no longer in the collection, and then nothing
        // is moved.
        if (fromIndex >= 0 && fromIndex != toIndex)
        {
            ViewModel.MoveSequence(fromIndex, toIndex);
        }
        else
        {
            ViewModel.StatusText = "Sequence order unchanged.";
        }
    }

    private void MoveSequenceDragPreview(Point rootPoint)
    {
        // The preview's top-left is the pointer minus the anchor offset.
        var left = rootPoint.X - _pendingDragAnchorPoint.X;
        var top = rootPoint.Y - _pendingDragAnchorPoint.Y;
        Canvas.SetLeft(SequenceDragPreview, left);
        Canvas.SetTop(SequenceDragPreview, top);
    }

    private void ShowDropIndicator(int dropIndex)
    {
        var listTopLeft = SequenceList.TransformToVisual(SequenceRoot).TransformPoint(new Point(0d, 0d));
        var yOffset = ResolveDropIndicatorTop(dropIndex);
        Canvas.SetLeft(SequenceDropIndicator, listTopLeft.X + 8d);
        Canvas.SetTop(SequenceDropIndicator, yOffset);
        // The line is inset 8 units on each side of the list and never narrower than 80.
        SequenceDropIndicator.Width = Math.Max(80d, SequenceList.ActualWidth - 16d);
    }

    /// <summary>
    /// A slot in front of a row draws just above that row's top edge. The end slot, or a slot with
    /// no container, uses the bottom of the last row that has a container. An empty list, or one
    /// with no containers at all, uses the list's top.
    /// </summary>
    private double ResolveDropIndicatorTop(int dropIndex)
    {
        if (ViewModel.SequenceCards.Count == 0)
        {
            var empty = SequenceList.TransformToVisual(SequenceRoot).TransformPoint(new Point(0d, 0d));
            return empty.Y;
        }

        // ContainerFromIndex yields no element for items without a realized container, so those
        // slots fall through to the last-row search.
        if (dropIndex < ViewModel.SequenceCards.Count &&
            SequenceList.ContainerFromIndex(dropIndex) is FrameworkElement target)
        {
            var transform = target.TransformToVisual(SequenceRoot);
            var targetPoint = transform.TransformPoint(new Point(0d, 0d));
            return targetPoint.Y - 1d;
        }

        for (var index = ViewModel.SequenceCards.Count - 1; index >= 0; index--)
        {
            if (SequenceList.ContainerFromIndex(index) is FrameworkElement last)
            {
                var transform = last.TransformToVisual(SequenceRoot);
                var lastPoint = transform.TransformPoint(new Point(0d, 0d));
                return lastPoint.Y + last.ActualHeight - 1d;
            }
        }

        var fallback = SequenceList.TransformToVisual(SequenceRoot).TransformPoint(new Point(0d, 0d));
        return fallback.Y;
    }

    /// <summary>
    /// Returns the first row whose vertical midpoint lies below the pointer, or Count when the
    /// pointer is below every midpoint. Rows without a container are skipped. For example, a
    /// pointer just above row 2's middle returns slot 2.
    /// </summary>
    private int ResolveDropIndex(Point rootPoint)
    {
        for (var index = 0; index < ViewModel.SequenceCards.Count; index++)
        {
            if (SequenceList.ContainerFromIndex(index) is not FrameworkElement container)
            {
                continue;
            }

            var transform = container.TransformToVisual(SequenceRoot);
            var topLeft = transform.TransformPoint(new Point(0d, 0d));
            var midpoint = topLeft.Y + (container.ActualHeight / 2d);
            if (rootPoint.Y < midpoint)
            {
                return index;
            }
        }

        return ViewModel.SequenceCards.Count;
    }

    private Point ResolveDragAnchor(Point rootPoint, FrameworkElement dragElement)
    {
        // Each offset is kept at least 16 units from the row's edges, so a press at x = 5 anchors
        // at 16; for rows under 32 units, Math.Max pins both bounds to 16.
        var elementTopLeft = dragElement.TransformToVisual(SequenceRoot).TransformPoint(new Point(0d, 0d));
        return new Point(
            Math.Clamp(rootPoint.X - elementTopLeft.X, 16d, Math.Max(16d, dragElement.ActualWidth - 16d)),
            Math.Clamp(rootPoint.Y - elementTopLeft.Y, 16d, Math.Max(16d, dragElement.ActualHeight - 16d)));
    }

    private bool IsPendingSequencePointer(PointerRoutedEventArgs e)
    {
        // Only the pointer that started the press may continue it, so a second touch or mouse does
        // not move the pending drag.
        return _pendingDragPointerId == e.Pointer.PointerId && _pendingDragItem is not null && _pendingDragElement is not null;
    }

    private void CancelSequenceDrag(Pointer pointer)
    {
        // The canceled message appears only if the drag had become visible.
        if (_isSequenceDragging)
        {
            ViewModel.StatusText = "Sequence reorder canceled.";
        }

        CleanupSequenceDrag(pointer);
    }

    private void CleanupSequenceDrag(Pointer pointer)
    {
        // The element and its saved opacity are copied first because the fields are reset below.
        var element = _pendingDragElement;
        var opacity = _pendingDragElementOpacity;
        SequenceDragOverlay.Visibility = Visibility.Collapsed;
        SequenceDropIndicator.Visibility = Visibility.Collapsed;
        _pendingDragItem = null;
        _pendingDragElement = null;
        _pendingDragPointerId = null;
        _isSequenceDragging = false;
        _pendingDragElementOpacity = 1d;

        if (element is not null)
        {
            element.Opacity = opacity;
            element.ReleasePointerCapture(pointer);
        }
    }
}
