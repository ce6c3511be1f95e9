/*
 * Shows a modal password dialog until protected content is unlocked or the user gives up. The
 * method returns true at once when the session is unlocked or has no password, and false when
 * there is no XamlRoot to host the dialog. Otherwise a semaphore allows only one prompt at a time.
 * Each loop reads the cooldown status, builds a new dialog with input disabled during a cooldown,
 * and passes the entered password to the session service.
 */
#nullable enable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Services.Privacy;

public sealed class ProtectedContentUnlockDialogService
{
    private readonly IProtectedContentSessionService _session;
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    public ProtectedContentUnlockDialogService(IProtectedContentSessionService session) => _session = session;

    public async Task<bool> EnsureUnlockedAsync(XamlRoot? xamlRoot, string protectedArea)
    {
        if (_session.CurrentState is ProtectedContentSessionState.Unlocked or ProtectedContentSessionState.PasswordNotConfigured) return true;
        if (xamlRoot is null) return false;
        await _promptGate.WaitAsync();
        try
        {
            // Checked again because an earlier prompt may have unlocked the session while this
            // call waited.
            if (_session.CurrentState is ProtectedContentSessionState.Unlocked or ProtectedContentSessionState.PasswordNotConfigured) return true;
            while (true)
            {
                var cooldown = await _session.GetCooldownStatusAsync();
                var password = new PasswordBox { Header = "Password", PlaceholderText = "Protected-content password", IsEnabled = !cooldown.IsActive };
                // Remaining seconds are rounded up, with a minimum of 1, using the system clock;
                // 12.3 s left shows as 13 seconds.
                var message = cooldown.IsActive && cooldown.CooldownUntilUtc is { } until
                    ? $"Too many unsuccessful attempts. Try again in {Math.Max(1, (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds))} seconds."
                    : "The protected-content password limits access inside NorraVio. Student data remains encrypted through Windows independently of this password.";
                var panel = new StackPanel { Spacing = 10 };
                panel.Children.Add(new TextBlock { Text = $"Unlock protected content in {protectedArea}.", TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(password);
                var result = await new ContentDialog { Title = "Unlock protected content", Content = panel, PrimaryButtonText = "Unlock", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = !cooldown.IsActive, XamlRoot = xamlRoot }.ShowAsync();
                // Cancel or any other dismissal returns false after the typed password is cleared.
                if (result is not ContentDialogResult.Primary) { password.Password = string.Empty; return false; }
                var unlock = await _session.UnlockAsync(password.Password);
                password.Password = string.Empty;
                if (unlock.Success) return true;
                // A damaged verifier ends the prompt; a wrong password or an active cooldown shows
                // the dialog again.
                if (unlock.Code == "ProtectedContent.VerifierCorrupt") return false;
            }
        }
        finally { _promptGate.Release(); }
    }
}
