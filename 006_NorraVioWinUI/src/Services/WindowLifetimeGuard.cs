/*
 * Tracks one window through Open, Closing and Closed. BeginClose succeeds only while Open, and
 * Allow permits any operation only while Open, ignoring its name.
 */
namespace NorraVio.WinUI.Services;

/// <summary>
/// Small per-window lifetime state.
/// </summary>
public sealed class WindowLifetimeGuard
{
    public WindowLifetimeState State { get; private set; } = WindowLifetimeState.Open;
    public bool IsOpen => State == WindowLifetimeState.Open;

    public bool BeginClose()
    {
        if (!IsOpen) return false;
        State = WindowLifetimeState.Closing;
        return true;
    }

    public void MarkClosed() => State = WindowLifetimeState.Closed;

    public bool Allow(string operation) => IsOpen;
}
