/*
 * Holds two UI helpers. The first restyles the inner parts of a SplitButton's template, found by
 * element name, using brushes from the application's resources. The second is a page header built
 * entirely in code. Its child elements are created once in the constructor, and every change to
 * any of its five dependency properties reruns one refresh method. That method sets the texts,
 * shows either a program icon or a glyph fallback, tints the surface from a hex string and sets
 * the accessible name.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using NorraVio.WinUI.DesignSystem;

namespace NorraVio.WinUI.Controls;

public static class MagicControlVisuals
{
    public static void ApplySplitSurface(SplitButton control)
    {
        // ApplyTemplate builds the template's visual tree first, so the named parts exist before
        // the walk looks for them.
        control.ApplyTemplate();
        RestyleSplitParts(control);
    }

    /// <summary>
    /// Walks the visual tree depth first from node and matches parts only by Name. Elements with
    /// other names are visited but left unchanged.
    /// </summary>
    internal static void RestyleSplitParts(DependencyObject node)
    {
        if (node is FrameworkElement { Name: "SecondaryBackgroundGrid" })
        {
            if (node is Grid grid)
            {
                grid.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MagicGlassBrush"];
            }
        }

        if (node is Button { Name: "SecondaryButton" } splitAccent)
        {
            splitAccent.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MagicGlassBrush"];
            splitAccent.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MagicInkBrush"];
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so only the two
            // right-hand corners are rounded, by 23.
            splitAccent.CornerRadius = new CornerRadius(0, 23, 23, 0);
        }

        // The walk keeps descending after a match, so named parts nested under an earlier match
        // are still reached.
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            RestyleSplitParts(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i));
        }
    }
}

public sealed class MainPageHero : UserControl
{
    /// <summary>
    /// All five properties share OnPropertyChanged, so setting any one of them refreshes the whole
    /// header.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(MainPageHero), new PropertyMetadata("Classroom", OnPropertyChanged));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(MainPageHero), new PropertyMetadata(string.Empty, OnPropertyChanged));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(MainPageHero), new PropertyMetadata(string.Empty, OnPropertyChanged));

    public static readonly DependencyProperty ContextLineProperty = DependencyProperty.Register(
        nameof(ContextLine), typeof(string), typeof(MainPageHero), new PropertyMetadata(string.Empty, OnPropertyChanged));

    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
        nameof(AccentColor), typeof(string), typeof(MainPageHero), new PropertyMetadata("#FFF8F6", OnPropertyChanged));

    private readonly ProgramIconImage _icon;
    private readonly FontIcon _fallbackIcon;
    private readonly Grid _iconHost;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly TextBlock _context;
    private readonly Border _surface;

    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public string ContextLine { get => (string)GetValue(ContextLineProperty); set => SetValue(ContextLineProperty, value); }
    public string AccentColor { get => (string)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }

    public MainPageHero()
    {
        _icon = new ProgramIconImage
        {
            Width = 64,
            Height = 64,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Starts collapsed. UpdatePresentation decides whether this glyph or the program icon is
        // visible.
        _fallbackIcon = new FontIcon
        {
            Glyph = "\uE713",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 44,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed
        };
        // Both icon elements sit in this one 64 by 64 cell and overlap. Only one of them is
        // visible at a time.
        _iconHost = new Grid
        {
            Width = 64,
            Height = 64,
            VerticalAlignment = VerticalAlignment.Top
        };
        _title = new TextBlock { FontSize = 28, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MinWidth = 0 };
        _subtitle = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray), TextWrapping = TextWrapping.Wrap, MinWidth = 0 };
        _context = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray), TextWrapping = TextWrapping.Wrap, MinWidth = 0, Visibility = Visibility.Collapsed };
        _surface = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 20, 14),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var titles = new StackPanel { Spacing = 4, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        titles.Children.Add(_title);
        titles.Children.Add(_subtitle);
        titles.Children.Add(_context);

        // The Auto column fits the icon host, and the star column gives the remaining width to the
        // text stack.
        var layout = new Grid { ColumnSpacing = 16, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _iconHost.Children.Add(_icon);
        _iconHost.Children.Add(_fallbackIcon);
        layout.Children.Add(_iconHost);
        Grid.SetColumn(titles, 1);
        layout.Children.Add(titles);

        _surface.Child = layout;
        Content = _surface;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        MinWidth = 0;
        // Property-changed callbacks do not fire for default values, so without this call the
        // default accent and visibility states would never be applied.
        UpdatePresentation();
    }

    private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((MainPageHero)sender).UpdatePresentation();
    }

    private void UpdatePresentation()
    {
        // Parsing ignores case, so "classroom" matches. A null or unknown name selects the
        // fallback glyph.
        var usesProgramIcon = Enum.TryParse<ProgramIconId>(Icon, true, out _);
        _icon.Visibility = usesProgramIcon ? Visibility.Visible : Visibility.Collapsed;
        _fallbackIcon.Visibility = usesProgramIcon ? Visibility.Collapsed : Visibility.Visible;
        if (usesProgramIcon)
        {
            // Icon is assigned only when it parses. While hidden, the program icon keeps the last
            // valid name.
            _icon.Icon = Icon;
        }
        _title.Text = Title;
        _subtitle.Text = Subtitle;
        _subtitle.Visibility = string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        _context.Text = ContextLine;
        _context.Visibility = string.IsNullOrWhiteSpace(ContextLine) ? Visibility.Collapsed : Visibility.Visible;
        // When AccentColor does not parse, the background and border are left as they were, so the
        // previous accent stays.
        if (TryParseColor(AccentColor, out var color))
        {
            _surface.Background = new SolidColorBrush(color);
            // The border reuses the surface's RGB at alpha 48 of 255. For "#FFF8F6" the border is
            // (48, 255, 248, 246).
            _surface.BorderBrush = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B));
        }
        // For example, the title "Settings" becomes "Settings page header", and a blank title
        // gives "Page header".
        AutomationProperties.SetName(this, string.IsNullOrWhiteSpace(Title) ? "Page header" : $"{Title} page header");
    }

    /// <summary>
    /// Accepts RRGGBB or AARRGGBB, with surrounding whitespace and leading '#' signs removed. The
    /// last three pairs are read from the end, so for "#80336699" the alpha is 0x80 and the colour
    /// channels are 0x33, 0x66 and 0x99. For six digits the first pair and the red pair are the
    /// same characters. That first value is still parsed but is not used, and alpha becomes 255.
    /// </summary>
    private static bool TryParseColor(string value, out Color color)
    {
        color = Microsoft.UI.Colors.White;
        // A null AccentColor is read as empty, so it returns false below.
        var hex = (value ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length is not (6 or 8)
            || !byte.TryParse(hex[..2], System.Globalization.NumberStyles.HexNumber, null, out var first)
            || !byte.TryParse(hex[^6..^4], System.Globalization.NumberStyles.HexNumber, null, out var second)
            || !byte.TryParse(hex[^4..^2], System.Globalization.NumberStyles.HexNumber, null, out var third)
            || !byte.TryParse(hex[^2..], System.Globalization.NumberStyles.HexNumber, null, out var fourth))
        {
            // On failure, color stays White, and the caller ignores it.
            return false;
        }
        color = Color.FromArgb(hex.Length == 8 ? first : (byte)255, second, third, fourth);
        return true;
    }
}
