/*
 * Asks the user to pick a translation target from a fixed list of five language names in a modal
 * dialog, and returns the chosen name or null on cancel.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Services.Ai;

public static class AiTargetLanguageChoiceService
{
    private static readonly string[] Languages =
    {
        "English",
        "German",
        "French",
        "Spanish",
        "Italian"
    };

    public static async Task<string?> ChooseAsync(XamlRoot xamlRoot)
    {
        // Starting at index 0 means that confirming without touching the list yields "English".
        var combo = new ComboBox
        {
            Header = "Target language",
            ItemsSource = Languages,
            SelectedIndex = 0,
            MinWidth = 260
        };

        var result = await new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Translate into…",
            Content = combo,
            PrimaryButtonText = "Translate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();

        // Only the Translate button, which is also the default for Enter, gives Primary; Cancel or
        // Escape returns null.
        return result == ContentDialogResult.Primary
            ? combo.SelectedItem as string
            : null;
    }
}
