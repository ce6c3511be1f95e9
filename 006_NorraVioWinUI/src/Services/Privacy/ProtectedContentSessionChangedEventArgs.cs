namespace NorraVio.WinUI.Services.Privacy;

public sealed class ProtectedContentSessionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Reason may be null. Code carries a stable status key alongside the new state.
    /// </summary>
    public ProtectedContentSessionChangedEventArgs(ProtectedContentSessionState state, ProtectedContentLockReason? reason, string code)
    {
        State = state;
        Reason = reason;
        Code = code;
    }

    public ProtectedContentSessionState State { get; }
    public ProtectedContentLockReason? Reason { get; }
    public string Code { get; }
}
