/*
 * Tracks a window from Open through Closing to Closed; Open is the default value.
 */
namespace NorraVio.WinUI.Services;

public enum WindowLifetimeState
{
    Open,
    Closing,
    Closed,
}
