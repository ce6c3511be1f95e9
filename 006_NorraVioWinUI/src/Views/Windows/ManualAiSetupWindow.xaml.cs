/*
 * Builds a window entirely in code where the user picks a llama-server executable and up to three
 * GGUF model paths, then hands them to TextAiSetupService for verification. The text boxes start
 * filled from the service's current llama.cpp settings. Each path row pairs a text box with a
 * Browse button whose file picker is filtered to one extension. Saving gathers the non-blank model
 * paths and runs verification, reporting progress in the status text. Only on success does it call
 * the caller's status and saved callbacks and close.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views.Windows;

public sealed class ManualAiSetupWindow : Window
{
    private readonly TextAiSetupService _setup;
    private readonly Action<string> _statusChanged;
    private readonly Action _saved;
    /// <summary>
    /// These four boxes are the only source of paths at save time, whether the text was typed or
    /// set by Browse.
    /// </summary>
    private readonly TextBox _runtime = new(), _standard = new(), _light = new(), _performance = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _save = new() { Content = "Verify and save" };

    public ManualAiSetupWindow(Action<string> statusChanged, Action saved)
    {
        _setup = App.Services.GetRequiredService<TextAiSetupService>();
        _statusChanged = statusChanged;
        _saved = saved;
        Title = "NorraVio — Manual Text AI Setup";
        LlamaCppSettings current = _setup.Current.LlamaCppSettings;
        _runtime.Text = current.ExecutablePath;
        _standard.Text = current.DefaultModelPath;
        _light.Text = current.LightModelPath;
        _performance.Text = current.PerformanceModelPath;

        StackPanel content = new() { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Choose llama-server.exe and at least one Standard GGUF model. Optional Light and Performance models use the same verified runtime. Nothing is saved until verification succeeds.",
            TextWrapping = TextWrapping.Wrap
        });
        AddFileRow(content, "llama-server.exe", _runtime, ".exe");
        AddFileRow(content, "Standard GGUF model (required)", _standard, ".gguf");
        AddFileRow(content, "Light GGUF model (optional)", _light, ".gguf");
        AddFileRow(content, "Performance GGUF model (optional)", _performance, ".gguf");
        content.Children.Add(_status);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Async void handler; VerifyAndSaveAsync catches its own exceptions, so none escape to the
        // UI dispatcher.
        _save.Click += async (_, _) => await VerifyAndSaveAsync();
        actions.Children.Add(_save);
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel);

        Grid grid = new() { Padding = new Thickness(24), RowSpacing = 18 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(content);
        Grid.SetRow(actions, 1);
        grid.Children.Add(actions);
        Content = grid;
        // Registration and sizing happen after Content is set, once the window is fully built.
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);
        SecondaryWorkWindowSizing.Apply(this);
    }

    private void AddFileRow(Panel panel, string label, TextBox field, string extension)
    {
        field.Header = label;
        field.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(field);
        Button browse = new() { Content = "Browse…", VerticalAlignment = VerticalAlignment.Bottom };
        browse.Click += async (_, _) =>
        {
            try
            {
                string? selected = await WindowFilePickerService.PickFileAsync(this, new[] { extension });
                // A cancelled or blank pick leaves the existing path untouched instead of clearing
                // it.
                if (!string.IsNullOrWhiteSpace(selected))
                    field.Text = selected;
            }
            catch (Exception exception)
            {
                // Picker errors are shown in the window instead of escaping the async void
                // handler.
                _status.Text = "Could not open the file picker: " + exception.Message;
            }
        };
        Grid.SetColumn(browse, 1);
        row.Children.Add(browse);
        panel.Children.Add(row);
    }

    private async Task VerifyAndSaveAsync()
    {
        // Disabling prevents a second verification from starting while one is running; finally
        // re-enables it on every exit path, including the early return on failure.
        _save.IsEnabled = false;
        _status.Text = "Checking the runtime and GGUF files…";
        try
        {
            // Blank rows are dropped, so filling only Standard and Performance yields two
            // assignments; an empty Standard is not rejected here but passed on to the service.
            TextAiModelAssignment[] assignments = Array.FindAll(
                [
                    new TextAiModelAssignment("Standard", _standard.Text),
                    new TextAiModelAssignment("Light", _light.Text),
                    new TextAiModelAssignment("Performance", _performance.Text)
                ],
                item => !string.IsNullOrWhiteSpace(item.Path));
            // Progress<T> posts each message to the context it was created on, here the UI thread,
            // so the service can report from background work.
            var progress = new Progress<string>(message => _status.Text = message);
            // CancellationToken.None means the Cancel button closes the window without stopping a
            // verification already in progress.
            TextAiSetupResult result = await _setup.VerifyAndUseLocalAsync(
                _runtime.Text, assignments, MachineAiRuntimeMode.Manual, progress, CancellationToken.None);
            // The service's message is shown on both success and failure.
            _status.Text = result.Message;
            if (!result.Success)
                return;

            // Callbacks run before Close so the owner is updated while this window still exists.
            _statusChanged("Manual Text AI configuration was verified and saved.");
            _saved();
            Close();
        }
        catch (Exception exception)
        {
            _status.Text = "Verification failed: " + exception.Message;
        }
        finally
        {
            // Runs even after Close on success, restoring the button on every path.
            _save.IsEnabled = true;
        }
    }
}
