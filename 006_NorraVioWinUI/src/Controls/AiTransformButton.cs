/*
 * A 32-pixel square, borderless, transparent button that shows the AI-transform icon and swaps it
 * for a spinning progress ring while IsLoading is true. The constructor applies the look and fills
 * Content once. Later changes to IsLoading reach UpdateContent through the change callback.
 * FieldType is a dependency property that holds a field kind and defaults to GenericShortText.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.DesignSystem;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Controls;

public sealed class AiTransformButton : Button
{
    public static readonly DependencyProperty FieldTypeProperty =
        DependencyProperty.Register(
            nameof(FieldType),
            typeof(AiAssistFieldType),
            typeof(AiTransformButton),
            new PropertyMetadata(AiAssistFieldType.GenericShortText));

    /// <summary>
    /// The change callback runs only on a real change of value. Setting IsLoading to the value it
    /// already holds does not rebuild Content.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(AiTransformButton),
            new PropertyMetadata(false, OnIsLoadingChanged));

    public AiTransformButton()
    {
        Width = 32;
        Height = 32;
        Padding = new Thickness(0);
        Background = new SolidColorBrush(Colors.Transparent);
        BorderBrush = new SolidColorBrush(Colors.Transparent);
        BorderThickness = new Thickness(0);
        CornerRadius = new CornerRadius(6);
        ToolTipService.SetToolTip(this, "Transform this field with AI");
        // This call is required because the default false never triggers the callback. Without it
        // the button would have no content until IsLoading first changed.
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
        ((AiTransformButton)sender).UpdateContent();
    }

    private void UpdateContent()
    {
        // A new element is built on every call, so toggling IsLoading replaces the previous ring
        // or icon instance.
        Content = IsLoading
            ? new ProgressRing { Width = 16, Height = 16, IsActive = true }
            : new ProgramIconImage { Icon = ProgramIconId.AiTransform.ToString(), Width = 18, Height = 18 };
    }
}
