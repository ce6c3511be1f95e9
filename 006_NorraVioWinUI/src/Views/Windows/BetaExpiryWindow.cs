/*
 * Shows a fixed-size window saying the beta can no longer run, either because it has expired or
 * because a validity check failed, and offers website, uninstall and close buttons. The heading
 * and message are picked from the validity object. The website and uninstall handlers await the
 * actions object and write a fallback hint into one shared status line when an action returns
 * false. Closing the window by any route calls the actions' close handler.
 */
namespace NorraVio.WinUI.Views.Windows;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Startup;
using global::Windows.UI.Text;

public sealed class BetaExpiryWindow : Window
{
    public BetaExpiryWindow(BetaValidity validity, BetaExpiryActions actions)
    {
        Title = "NorraVio — Public Beta";
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(740, 440));
        SoldeRenWindowBranding.Apply(this);
        var panel = new StackPanel { Spacing = 18, Margin = new Thickness(32) };
        panel.Children.Add(new TextBlock
        {
            Text = validity.Expired ? "NorraVio Beta has expired" : "NorraVio Beta is unavailable",
            FontSize = 26,
            FontWeight = new FontWeight { Weight = 600 },
            TextWrapping = TextWrapping.WrapWholeWords
        });
        // When not expired, the validity's own failure text is shown, and the clock message
        // appears only if that text is null.
        panel.Children.Add(new TextBlock
        {
            Text = validity.Expired
                ? "Thank you for testing NorraVio.\n\nThis beta version was valid through November 15, 2026 and can no longer be used.\n\nVisit beta-portal.example for the latest version and information about NorraVio."
                : validity.Failure ?? "The system clock is earlier than a previously observed time. Please correct the clock and restart NorraVio. This beta was valid through November 15, 2026.",
            TextWrapping = TextWrapping.WrapWholeWords,
            FontSize = 15
        });

        // Shared by both async handlers; a successful action sets it to empty, clearing any
        // earlier hint.
        var status = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords };
        // The "as" cast leaves the style null if the resource is not a Style.
        var website = new Button { Content = "Visit NorraVio", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
        website.Click += async (_, _) => status.Text = await actions.VisitWebsiteAsync() ? "" : "The website could not be opened. Please visit beta-portal.example in your browser.";
        var uninstall = new Button { Content = "Uninstall NorraVio" };
        uninstall.Click += async (_, _) => status.Text = await actions.UninstallAsync() ? "" : "Installed Apps could not be opened. Open Windows Settings > Apps > Installed apps.";
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        var commands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        commands.Children.Add(website);
        commands.Children.Add(uninstall);
        commands.Children.Add(close);
        panel.Children.Add(commands);
        panel.Children.Add(status);
        // The scroll viewer keeps long failure text readable inside the fixed 740 by 440 size.
        Content = new ScrollViewer { Content = panel };
        // Close() raises Closed as well, so the Close button and the title bar both reach the
        // actions' close handler here.
        Closed += (_, _) => actions.Close();
    }
}
