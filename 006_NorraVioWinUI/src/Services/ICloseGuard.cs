/*
 * Lets a component report unsaved changes and, given the reason for closing, answer asynchronously
 * with Close or Cancel.
 */
namespace NorraVio.WinUI.Services;

public enum CloseGuardReason
{
    UserRequest,
    ApplicationExit
}

public enum CloseGuardResult
{
    Close,
    Cancel
}

public interface ICloseGuard
{
    bool HasUnsavedChanges { get; }
    Task<CloseGuardResult> ConfirmCloseAsync(CloseGuardReason reason);
}
