/*
 * Holds at most one window with its lifetime guard, returning the window only while the guard
 * reports it open, and clearing only for the same instance.
 */
namespace NorraVio.WinUI.Services;

public sealed class LiveWindowSlot<T> where T : class
{
    private T? _window;
    private WindowLifetimeGuard? _guard;

    public T? OpenWindow => _guard?.IsOpen == true ? _window : null;

    public void Set(T window, WindowLifetimeGuard guard)
    {
        _window = window;
        _guard = guard;
    }

    public void Clear(T window)
    {
        if (!ReferenceEquals(_window, window)) return;
        _window = null;
        _guard = null;
    }
}
