/*
 * Shows a modal dialog with one address box and checks the text when Add is pressed. Until the
 * text passes IsAcceptedAddress, the dialog stays open and shows a message. The click handler
 * stores the accepted text in a local variable, and that value is returned only when ShowAsync
 * reports the primary result; a cancelled dialog gives null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Asks for the address of a web page to add to the context. Only absolute http or https
/// addresses are accepted; with wikipediaOnly the host must be a wikipedia.org site.
/// </summary>
public static class WebContextInputDialog
{
    public static async Task<string?> PromptAsync(XamlRoot xamlRoot, bool wikipediaOnly = false)
    {
        var input = new TextBox
        {
            PlaceholderText = wikipediaOnly ? "https://en.wikipedia.org/wiki/..." : "https://",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 8, MinWidth = 420 };
        panel.Children.Add(input);
        panel.Children.Add(validation);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = wikipediaOnly ? "Add Wikipedia article" : "Add website",
            Content = panel,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // Only the click handler sets this, and only after validation passes, so a primary result
        // always carries a checked, trimmed address.
        string? url = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // The trimmed form is both the text that is validated and the text that is returned.
            var text = input.Text?.Trim() ?? string.Empty;
            if (!IsAcceptedAddress(text, wikipediaOnly))
            {
                validation.Text = wikipediaOnly
                    ? "Enter the address of a Wikipedia article."
                    : "Enter a full web address starting with http:// or https://.";
                validation.Visibility = Visibility.Visible;
                // Cancelling the click keeps the dialog open, so ShowAsync does not return yet and
                // the user can correct the text. The message stays visible until the dialog
                // closes.
                args.Cancel = true;
                return;
            }

            url = text;
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary ? url : null;
    }

    private static bool IsAcceptedAddress(string text, bool wikipediaOnly)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // Both the bare host and any subdomain pass, for example de.m.wikipedia.org, and the check
        // ignores case. notwikipedia.org fails because the suffix check requires the leading dot.
        return !wikipediaOnly
            || uri.Host.Equals("wikipedia.org", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".wikipedia.org", StringComparison.OrdinalIgnoreCase);
    }
}
