/*
 * Turns Windows session and power notifications from SystemEvents into ProtectedContentLockReason
 * values raised through ProtectiveEvent. Start subscribes at most once, and Dispose unsubscribes
 * only when started. Because the _started flag is reset, Start can subscribe again after Dispose.
 */
using Microsoft.Win32;
using NorraVio.Infrastructure.Entitlements;

namespace NorraVio.WinUI.Services.Privacy;

public sealed class WindowsProtectedContentLifecycleAdapter : IProtectedContentLifecycleAdapter, IDisposable
{
    private bool _started;

    public event EventHandler<ProtectedContentLockReason>? ProtectiveEvent;

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Unlock, connect and similar reasons fall to UnknownProtectiveEvent, so every session
        // switch raises an event.
        var reason = e.Reason switch
        {
            SessionSwitchReason.SessionLock => ProtectedContentLockReason.WindowsWorkstationLocked,
            SessionSwitchReason.SessionLogoff => ProtectedContentLockReason.WindowsSessionDisconnected,
            SessionSwitchReason.RemoteDisconnect => ProtectedContentLockReason.WindowsSessionDisconnected,
            SessionSwitchReason.ConsoleDisconnect => ProtectedContentLockReason.WindowsSessionDisconnected,
            SessionSwitchReason.SessionLogon => ProtectedContentLockReason.WindowsUserSwitch,
            _ => ProtectedContentLockReason.UnknownProtectiveEvent
        };
        ProtectiveEvent?.Invoke(this, reason);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Other power modes, such as status changes, raise nothing.
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
        {
            ProtectiveEvent?.Invoke(
                this,
                e.Mode == PowerModes.Resume
                    ? ProtectedContentLockReason.ResumeProtection
                    : ProtectedContentLockReason.SystemSuspend);
        }
    }

    /// <summary>
    /// SystemEvents events are static and hold a reference to this adapter until its handlers are
    /// removed.
    /// </summary>
    public void Dispose()
    {
        if (!_started)
        {
            return;
        }

        _started = false;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }
}
