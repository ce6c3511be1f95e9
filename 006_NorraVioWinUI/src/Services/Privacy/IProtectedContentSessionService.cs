
/*
 * Contracts for the protected-content session: an async service that unlocks, locks with a stated
 * reason and reports cooldown, raising StateChanged as its state moves; a disposable lifecycle
 * adapter that, once started, raises ProtectiveEvent carrying a lock reason; and the reason and
 * state enums both use.
 */
namespace NorraVio.WinUI.Services.Privacy;

public interface IProtectedContentSessionService
{
    ProtectedContentSessionState CurrentState { get; }
    event EventHandler<ProtectedContentSessionChangedEventArgs>? StateChanged;
    Task<ProtectedContentUnlockResult> UnlockAsync(string password, CancellationToken cancellationToken = default);
    Task LockAsync(ProtectedContentLockReason reason, CancellationToken cancellationToken = default);
    Task<ProtectedContentCooldownStatus> GetCooldownStatusAsync(CancellationToken cancellationToken = default);
}

public interface IProtectedContentLifecycleAdapter : IDisposable
{
    event EventHandler<ProtectedContentLockReason> ProtectiveEvent;
    void Start();
}

public enum ProtectedContentLockReason
{
    /// <summary>
    /// Zero, so a default lock reason is ApplicationStarted.
    /// </summary>
    ApplicationStarted = 0,
    ManualLock,
    WindowsWorkstationLocked,
    WindowsSessionDisconnected,
    WindowsUserSwitch,
    SystemSuspend,
    SystemHibernate,
    DisplayInactive,
    ResumeProtection,
    PasswordChanged,
    PasswordRemoved,
    SecurityStateChanged,
    ApplicationClosing,
    UnknownProtectiveEvent
}

public enum ProtectedContentSessionState
{
    /// <summary>
    /// Zero, so a default session state is PasswordNotConfigured.
    /// </summary>
    PasswordNotConfigured = 0,
    Locked,
    UnlockPromptActive,
    Unlocked,
    Cooldown,
    Relocking,
    Unavailable,
    PortableTransferInProgress,
    Failed,
    Forfeited
}
