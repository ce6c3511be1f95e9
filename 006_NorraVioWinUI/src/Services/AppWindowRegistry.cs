/*
 * Tracks application-owned windows in a lock-guarded set and closes, hides or retires them
 * together. Register adds each window once and hooks its Closed event to Unregister, which removes
 * both the window and that handler. Each bulk operation copies the set under the lock and then
 * works on the copy, so Unregister can run from Closed handlers mid-loop without changing the
 * collection being enumerated. TryCloseAllOwnedWindowsAsync first asks guard windows that have
 * unsaved changes and closes everything only when none of them cancels.
 */
namespace NorraVio.WinUI.Services;

/// <summary>Closes only application-owned top-level windows; the hidden main message window is never registered here.</summary>
public sealed class AppWindowRegistry
{
    private readonly object _gate = new();
    private readonly HashSet<Microsoft.UI.Xaml.Window> _windows = [];
    private readonly Dictionary<Microsoft.UI.Xaml.Window, Windows.Foundation.TypedEventHandler<object, Microsoft.UI.Xaml.WindowEventArgs>> _closedHandlers = [];

    /// <summary>Register an application-owned child window exactly once and remove it when it closes.</summary>
    public void Register(Microsoft.UI.Xaml.Window window)
    {
        if (window is null)
        {
            return;
        }

        lock (_gate)
        {
            // Add returns false for a window already registered; returning here stops a second
            // Closed handler, Activated handler and branding pass from being attached.
            if (!_windows.Add(window))
            {
                return;
            }

            void OnClosed(object _, Microsoft.UI.Xaml.WindowEventArgs __) => Unregister(window);
            // The stored delegate lets Unregister detach exactly this local-function handler.
            _closedHandlers[window] = OnClosed;
            window.Closed += OnClosed;
        }

        // While App.BetaBlocked is set, any activation other than deactivation hides the window
        // again.
        window.Activated += (_, args) =>
        {
            if (App.BetaBlocked && args.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
            {
                window.AppWindow.Hide();
            }
        };
        if (App.BetaBlocked)
        {
            window.AppWindow.Hide();
        }
        SoldeRenWindowBranding.Apply(window);
    }

    public void Unregister(Microsoft.UI.Xaml.Window window)
    {
        lock (_gate)
        {
            _ = _windows.Remove(window);
            // Remove with out both drops the entry and yields the delegate that must be detached.
            if (_closedHandlers.Remove(window, out var handler))
            {
                window.Closed -= handler;
            }
        }
    }

    public int CloseAllOwnedWindows()
    {
        Microsoft.UI.Xaml.Window[] snapshot;
        lock (_gate)
        {
            snapshot = [.. _windows];
        }

        var closed = 0;
        foreach (var window in snapshot)
        {
            try
            {
                lock (_gate)
                {
                    // A window removed since the snapshot was taken, for example through its
                    // Closed handler, is skipped and not counted.
                    if (!_windows.Contains(window))
                    {
                        continue;
                    }
                }

                window.Close();
                // The count includes only Close calls that did not throw.
                closed++;
            }
            catch (Exception)
            {
                // Shutdown cleanup is best-effort; one failed child must not prevent the remaining windows from closing.
            }
        }

        return closed;
    }

    /// <summary>Ask guarded windows once, then close if no guard cancels. Retirement passes Restart to every guard.</summary>
    public async Task<bool> TryCloseAllOwnedWindowsAsync(CloseGuardReason reason)
    {
        Microsoft.UI.Xaml.Window[] snapshot;
        lock (_gate)
        {
            snapshot = [.. _windows];
        }

        // Only windows that implement ICloseGuard and report unsaved changes are asked, one at a
        // time; the first Cancel or exception returns false before any window is closed.
        var guarded = snapshot.OfType<ICloseGuard>().Where(window => window.HasUnsavedChanges).ToList();
        foreach (var guard in guarded)
        {
            var guardType = guard.GetType().Name;
            try
            {
                if (await guard.ConfirmCloseAsync(reason) == CloseGuardResult.Cancel)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // CloseAllOwnedWindows takes a fresh snapshot, so windows registered while the prompts
        // were open are closed as well.
        CloseAllOwnedWindows();
        return true;
    }

    /// <summary>Hide owned child windows without closing their local draft state during beta retirement.</summary>
    public void HideAllOwnedWindows()
    {
        Microsoft.UI.Xaml.Window[] snapshot;
        lock (_gate)
        {
            snapshot = [.. _windows];
        }

        foreach (var window in snapshot)
        {
            try
            {
                if (window.Content is Microsoft.UI.Xaml.Controls.Control content)
                {
                    // Disabling the content blocks input while the window stays open and
                    // registered.
                    content.IsEnabled = false;
                }

                window.AppWindow.Hide();
            }
            catch (Exception ex)
            {
                ApplicationLifecycleDiagnostics.Write("beta-window-hide-failed", exceptionType: ex.GetType().Name);
            }
        }
    }

    /// <summary>Close non-modal application windows during hard retirement without bypassing local draft protections.</summary>
    public void RetireNormalUi()
    {
        Microsoft.UI.Xaml.Window[] snapshot;
        lock (_gate)
        {
            snapshot = [.. _windows];
        }

        foreach (var window in snapshot)
        {
            // Guard windows are skipped without any prompt, so their drafts stay open.
            if (window is ICloseGuard)
            {
                continue;
            }

            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                ApplicationLifecycleDiagnostics.Write("beta-window-retirement-failed", exceptionType: ex.GetType().Name);
            }
        }
    }
}
