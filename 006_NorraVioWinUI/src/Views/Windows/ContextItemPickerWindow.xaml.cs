/*
 * Shows a picker window and returns the user's choice to an awaiting caller as a task.
 * ShowForSelectionAsync activates the window and returns a task that resolves once: with the
 * selected item, or null on cancel or close. A shared completion flag lets only the first outcome
 * count.
 */
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class ContextItemPickerWindow : Window
{
    private readonly TaskCompletionSource<ContextItem?> _completion = new();
    private bool _isCompleted;

    public ContextItemPickerWindow(string slotDisplayName, IReadOnlyList<ContextItem> items)
    {
        ViewModel = App.Services.GetRequiredService<ContextItemPickerViewModel>();
        InitializeComponent();
        Root.DataContext = ViewModel;
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);

        // Must run before WindowTitle is read on the next lines.
        ViewModel.Initialize(slotDisplayName, items);
        Title = ViewModel.WindowTitle;
        AppWindow.Title = ViewModel.WindowTitle;
        AppWindow.Resize(new SizeInt32(760, 640));
        AppWindow.Closing += AppWindow_Closing;
    }

    public ContextItemPickerViewModel ViewModel { get; }

    public Task<ContextItem?> ShowForSelectionAsync()
    {
        Activate();
        return _completion.Task;
    }

    private void UseSelected_Click(object sender, RoutedEventArgs e)
    {
        // With no selection this passes null, which the caller cannot tell apart from cancel.
        Complete(ViewModel.SelectedItem?.Item);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Complete(null);
    }

    private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (!_isCompleted)
        {
            _isCompleted = true;
            // Closing the window from its frame resolves the task with null, so the awaiting
            // caller never hangs.
            _completion.TrySetResult(null);
        }
    }

    private void Complete(ContextItem? item)
    {
        if (_isCompleted)
        {
            return;
        }

        _isCompleted = true;
        _completion.TrySetResult(item);
        // The result is set before Close, so when Close raises Closing the handler sees the flag
        // and does nothing.
        Close();
    }
}
