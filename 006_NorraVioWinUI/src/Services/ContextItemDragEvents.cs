/*
 * Record payloads that carry the pointer position for drag-moved and drag-completed events.
 */
namespace NorraVio.WinUI.Services;

public sealed record ContextItemDragMovedEventArgs(Windows.Foundation.Point PointerPosition);

public sealed record ContextItemDragCompletedEventArgs(Windows.Foundation.Point PointerPosition);
