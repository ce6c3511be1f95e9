
/*
 * Password gate for protected content: state flags, TryUnlock and Lock switch access, and setting
 * or removing the password takes the current one and returns a result.
 */
namespace NorraVio.WinUI.Services.Privacy;

public interface IProtectedContentAccessService
{
    bool IsPasswordConfigured { get; }
    bool IsUnlocked { get; }
    bool IsConfigurationCorrupted { get; }
    bool TryUnlock(string password);
    ProtectedContentPasswordChangeResult SetPassword(string currentPassword, string newPassword);
    ProtectedContentPasswordChangeResult RemovePassword(string currentPassword);
    void Lock();
}
