using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NorraVio.WinUI.Controls;

/// <summary>
/// Lightweight magic-AI / chalk-stroke glyph that matches the app theme.
/// Draws a small <c>✦</c> sparkle above and to the right of a rotated chalk stick.
/// The icon reads its <see cref="Control.Foreground"/> from the nearest
/// ancestor <see cref="ContentPresenter"/> inside a button after it is loaded, so button
/// style setters and templates still drive the final colour as usual.
/// </summary>
public sealed class MagicChalkIcon : UserControl
{
    public MagicChalkIcon()
    {
        Width = 24;
        Height = 24;
        Loaded += OnLoaded;

        // Fixed 24x24 layout; the Viewbox below scales it to whatever size the icon is given.
        var root = new Grid
        {
            Width = 24,
            Height = 24
        };

        root.Children.Add(new TextBlock
        {
            Text = "✦",
            FontSize = 17,
            Margin = new Thickness(10, -5, 0, 0)
        });
        root.Children.Add(new TextBlock
        {
            Text = "˖",
            FontSize = 12,
            Margin = new Thickness(18, 10, 0, 0)
        });

        // This empty TextBlock is never shown. It only picks up the inherited Foreground so the
        // Border can bind its Background to it, because a Border has no Foreground of its own.
        var chalkDot = new TextBlock();
        var chalkStroke = new Border
        {
            Width = 5,
            Height = 18,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 6, 9, 0),
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = 43 }
        };
        root.Children.Add(chalkDot);

        chalkStroke.SetBinding(
            Border.BackgroundProperty,
            new Microsoft.UI.Xaml.Data.Binding
            {
                Source = chalkDot,
                Path = new Microsoft.UI.Xaml.PropertyPath("Foreground")
            });

        root.Children.Add(chalkStroke);

        Content = new Viewbox
        {
            Child = root
        };

        // Raw view keeps this decorative glyph out of the automation tree, so screen readers
        // announce the button instead.
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Walk up to the button's ContentPresenter so the chalk icon inherits the
        // button's effective content Foreground without hardcoding any colour here.
        var parent = VisualTreeHelper.GetParent(this);
        // Stops at a ContentPresenter, a Button or a SplitButton, whichever is closer. If no
        // ContentPresenter is found first, the icon keeps its inherited Foreground.
        while (parent is not null && parent is not ContentPresenter && parent is not Button && parent is not SplitButton)
            parent = VisualTreeHelper.GetParent(parent);

        if (parent is not ContentPresenter presenter)
            return;

        // A binding rather than a one-time copy, so later changes to the presenter's Foreground, such
        // as from visual states, still reach the glyphs.
        SetBinding(
            Control.ForegroundProperty,
            new Microsoft.UI.Xaml.Data.Binding
            {
                Source = presenter,
                Path = new Microsoft.UI.Xaml.PropertyPath("Foreground")
            });
    }
}
