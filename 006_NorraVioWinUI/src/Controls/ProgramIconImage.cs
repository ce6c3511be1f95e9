/*
 * Shows a program icon picked by the Icon string and gives the control an automation name from
 * that icon's registered accessibility label. Icon is a dependency property that defaults to
 * "Classroom". Construction and every later change run UpdateIcon, which resolves the string and
 * sets both the bitmap and the name from ProgramIconRegistry.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using NorraVio.WinUI.DesignSystem;

namespace NorraVio.WinUI.Controls;

/// <summary>
/// Renders a registered program icon while preserving non-color semantic information for assistive technologies.
/// </summary>
public sealed class ProgramIconImage : UserControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(string),
            typeof(ProgramIconImage),
            new PropertyMetadata("Classroom", OnIconChanged));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private readonly Image _image = new()
    {
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
    };

    public ProgramIconImage()
    {
        Content = _image;
        // A default property value does not raise OnIconChanged, so without this call the initial
        // icon and name would stay unset.
        UpdateIcon();
    }

    private static void OnIconChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((ProgramIconImage)sender).UpdateIcon();
    }

    private void UpdateIcon()
    {
        // Parsing ignores case, so "classroom" gives Classroom; any name that is not a
        // ProgramIconId member also falls back to Classroom.
        var iconId = Enum.TryParse<ProgramIconId>(Icon, true, out var parsed)
            ? parsed
            : ProgramIconId.Classroom;

        var definition = ProgramIconRegistry.Get(iconId);
        _image.Source = new BitmapImage(ProgramIconRegistry.GetUri(iconId));
        AutomationProperties.SetName(this, definition.AccessibilityLabel);
    }
}
