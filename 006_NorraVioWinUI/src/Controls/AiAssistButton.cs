/*
 * A 32-pixel square, borderless, transparent button that shows the AI-assist icon and swaps it for
 * a spinning progress ring while IsLoading is true. The constructor sets the look and fills
 * Content once. After that, the IsLoading change callback rebuilds Content each time the value
 * changes. FieldType is a dependency property that holds a field kind and defaults to
 * GenericShortText.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.DesignSystem;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Controls;

public sealed class AiAssistButton : Button
{
    public static readonly DependencyProperty FieldTypeProperty =
        DependencyProperty.Register(
            nameof(FieldType),
            typeof(AiAssistFieldType),
            typeof(AiAssistButton),
            new PropertyMetadata(AiAssistFieldType.GenericShortText));

    /// <summary>
    /// The change callback runs only when the stored value actually changes, so setting IsLoading
    /// to the value it already holds leaves Content alone.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(AiAssistButton),
            new PropertyMetadata(false, OnIsLoadingChanged));

    public AiAssistButton()
    {
        Width = 32;
        Height = 32;
        Padding = new Thickness(0);
        Background = new SolidColorBrush(Colors.Transparent);
        BorderBrush = new SolidColorBrush(Colors.Transparent);
        BorderThickness = new Thickness(0);
        CornerRadius = new CornerRadius(6);
        ToolTipService.SetToolTip(this, "Ask AI for help with this field");
        // This call is needed because IsLoading starts at false and its callback never fires for
        // that default. Without it the button would stay empty until the first change.
        UpdateContent();
    }

    public AiAssistFieldType FieldType
    {
        get => (AiAssistFieldType)GetValue(FieldTypeProperty);
        set => SetValue(FieldTypeProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    private static void OnIsLoadingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((AiAssistButton)sender).UpdateContent();
    }

    private void UpdateContent()
    {
        // Each call creates a fresh element, so the ring or icon instance is replaced rather than
        // reused whenever IsLoading flips.
        Content = IsLoading
            ? new ProgressRing { Width = 16, Height = 16, IsActive = true }
            : new ProgramIconImage { Icon = ProgramIconId.AiAssist.ToString(), Width = 18, Height = 18 };
    }
}
