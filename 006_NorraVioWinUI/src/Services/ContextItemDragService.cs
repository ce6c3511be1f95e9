/*
 * Tracks one drag of a context item and turns the caller's pointer calls into events. Start always
 * marks a drag as active. Move, Complete and Cancel do nothing unless a drag is active. Complete
 * and Cancel each end the drag, so at most one of them fires per drag.
 */
namespace NorraVio.WinUI.Services;

using Windows.Foundation;

public sealed class ContextItemDragService
{
    public event EventHandler<ContextItemDragStartedEventArgs>? DragStarted;
    public event EventHandler<ContextItemDragMovedEventArgs>? DragMoved;
    public event EventHandler<ContextItemDragCompletedEventArgs>? DragCompleted;
    public event EventHandler? DragCanceled;

    public bool IsDragging { get; private set; }

    /// <summary>
    /// There is no check for an active drag here, so calling Start again raises DragStarted once
    /// more without first ending the earlier drag.
    /// </summary>
    public void Start(string itemId, string displayName, Point pointerPosition, Point anchorPoint, double width, double height)
    {
        IsDragging = true;
        DragStarted?.Invoke(this, new ContextItemDragStartedEventArgs(itemId, displayName, pointerPosition, anchorPoint, width, height));
    }

    public void Move(Point pointerPosition)
    {
        if (!IsDragging)
        {
            return;
        }

        DragMoved?.Invoke(this, new ContextItemDragMovedEventArgs(pointerPosition));
    }

    public void Complete(Point pointerPosition)
    {
        if (!IsDragging)
        {
            return;
        }

        // The flag is cleared before the event is raised, so a handler that calls Complete or
        // Cancel again does nothing.
        IsDragging = false;
        DragCompleted?.Invoke(this, new ContextItemDragCompletedEventArgs(pointerPosition));
    }

    public void Cancel()
    {
        if (!IsDragging)
        {
            return;
        }

        IsDragging = false;
        DragCanceled?.Invoke(this, EventArgs.Empty);
    }
}

public sealed record ContextItemDragStartedEventArgs(
    string ItemId,
    string DisplayName,
    Point PointerPosition,
    Point AnchorPoint,
    double Width,
    double Height);
