using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// A set or changed password locks the session, so every protected area asks for the new
    /// password; until then the session would keep the state it had before the change.
    /// </summary>
    public async Task<ProtectedContentPasswordChangeResult> SetProtectedContentPasswordAsync(string currentPassword, string newPassword)
    {
        var result = _protectedContentAccess.SetPassword(currentPassword, newPassword);
        if (result.Success) await _protectedContentSession.LockAsync(ProtectedContentLockReason.PasswordChanged);
        return result;
    }

    public async Task<ProtectedContentPasswordChangeResult> RemoveProtectedContentPasswordAsync(string currentPassword)
    {
        var result = _protectedContentAccess.RemovePassword(currentPassword);
        if (result.Success) await _protectedContentSession.LockAsync(ProtectedContentLockReason.PasswordRemoved);
        return result;
    }
}
