using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Asks for one line of text. The primary button is enabled only while isAccepted(typed text,
/// expected text) holds; the expected text is shown as the box's placeholder. Returns null on cancel.
/// </summary>
public static class StartupTextPromptService
{
    public static async Task<string?> AskAsync(
        XamlRoot xamlRoot,
        string title,
        string message,
        string expectedText,
        string? initialText,
        Func<string, string, bool> isAccepted)
    {
        var input = new TextBox
        {
            PlaceholderText = expectedText,
            Text = initialText ?? string.Empty
        };
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(input);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = stack,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = isAccepted(input.Text, expectedText)
        };
        input.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = isAccepted(input.Text, expectedText);

        return await dialog.ShowAsync() == ContentDialogResult.Primary ? input.Text : null;
    }
}
