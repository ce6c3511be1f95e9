using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Shows the shell's standard content dialogs. A null close button text leaves the primary button
/// as the only way out, which turns a confirmation into a plain message.
/// </summary>
public static class DialogService
{
    public static async Task<bool> ShowConfirmationAsync(
        XamlRoot xamlRoot,
        string title,
        string message,
        string primaryButtonText,
        string? closeButtonText = "Cancel",
        bool isPrimaryDestructive = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeButtonText ?? string.Empty,
            // A destructive action is never the Enter-key default.
            DefaultButton = isPrimaryDestructive ? ContentDialogButton.Close : ContentDialogButton.Primary
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task<ContentDialogResult> ShowContentAsync(
        XamlRoot xamlRoot,
        string title,
        object content,
        string primaryButtonText,
        string closeButtonText = "Cancel")
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeButtonText,
            DefaultButton = ContentDialogButton.Primary
        };

        return await dialog.ShowAsync();
    }
}
