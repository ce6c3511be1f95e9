/*
 * Builds the settings panels for local audio transcription in code, one for the whisper.cpp CLI
 * and one for llama-mtmd-cli, plus shared rows of runtime buttons. Each panel starts from
 * CreateSettingsPanel's title and subtitle, then appends controls made by small factory helpers.
 * The helpers bind each control to a SettingsViewModel property by name. The bindings carry only a
 * path and no Source, so they resolve against whatever DataContext the panel inherits once it is
 * placed in the page. Click handlers come from elsewhere in the partial class, and both audio
 * panels end with AddAudioRuntimeControls.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using System.Runtime.InteropServices;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Children are added in display order, and each path box is followed directly by its source
    /// hint row, which tucks up under it through a negative margin.
    /// </summary>
    private StackPanel CreateWhisperSettingsPanel()
    {
        var panel = CreateSettingsPanel("whisper.cpp Settings", "Local whisper.cpp CLI transcription settings.");
        // The folder text is copied from the view model once, when the panel is built, so a later
        // change to WhisperModelFolderPath shows only after the panel is rebuilt.
        panel.Children.Add(CreateModelLibraryReferencePanel(
            "Whisper models are scanned from",
            ViewModel.WhisperModelFolderPath,
            "Custom external Whisper model paths are still allowed."));
        panel.Children.Add(BoundComboBox("Audio backend", ViewModel.LlamaCppAudioBackendOptions, nameof(SettingsViewModel.LlamaCppAudioBackend)));
        panel.Children.Add(CreateBrowseRow(
            BoundTextBox("Whisper executable path", nameof(SettingsViewModel.LlamaCppWhisperExecutablePath), "Path to whisper-cli.exe"),
            "Browse executable",
            BrowseLlamaCppWhisperExecutable_Click));
        panel.Children.Add(CreatePathSourceHintRow(nameof(SettingsViewModel.LlamaCppWhisperExecutablePathSourceHint), nameof(SettingsViewModel.LlamaCppWhisperExecutablePath)));
        panel.Children.Add(CreateBrowseRow(
            BoundTextBox("Whisper model path", nameof(SettingsViewModel.LlamaCppWhisperModelPath), "Path to Whisper GGUF/bin model"),
            "Browse model",
            BrowseLlamaCppWhisperModel_Click));
        panel.Children.Add(CreatePathSourceHintRow(nameof(SettingsViewModel.LlamaCppWhisperModelPathSourceHint), nameof(SettingsViewModel.LlamaCppWhisperModelPath)));
        panel.Children.Add(BoundComboBox("Whisper model preset", ViewModel.LlamaCppWhisperModelPresetOptions, nameof(SettingsViewModel.LlamaCppWhisperModelPreset)));
        panel.Children.Add(BoundCheckBox("Translate to English", nameof(SettingsViewModel.LlamaCppWhisperTranslateToEnglish)));
        // A minimum of 0 with NaN as the maximum sets only a lower bound, because BoundNumberBox
        // skips any NaN limit.
        panel.Children.Add(BoundNumberBox("Whisper threads", nameof(SettingsViewModel.LlamaCppWhisperThreads), 0, double.NaN));
        panel.Children.Add(BoundComboBox("Whisper GPU mode", ViewModel.LlamaCppWhisperGpuModeOptions, nameof(SettingsViewModel.LlamaCppWhisperGpuMode)));
        AddAudioRuntimeControls(panel);
        return panel;
    }

    /// <summary>
    /// Unlike the Whisper panel, these path boxes have no source hint rows, so they offer no Use
    /// Standard or Installation Manager buttons.
    /// </summary>
    private StackPanel CreateLlamaAudioSettingsPanel()
    {
        var panel = CreateSettingsPanel("Gemma 4 mtmd CLI Settings", "Experimental local audio settings for llama-mtmd-cli.");
        panel.Children.Add(CreateModelLibraryReferencePanel(
            "Local model library",
            ViewModel.LlamaCppModelFolder,
            "Managed from the Standard model folder in Settings."));
        panel.Children.Add(BoundComboBox("Audio backend", ViewModel.LlamaCppAudioBackendOptions, nameof(SettingsViewModel.LlamaCppAudioBackend)));
        panel.Children.Add(CreateBrowseRow(
            BoundTextBox("llama-mtmd-cli executable path", nameof(SettingsViewModel.LlamaCppAudioMtmdCliExecutablePath), "Path to llama-mtmd-cli.exe"),
            "Browse executable",
            BrowseLlamaCppAudioMtmdCli_Click));
        panel.Children.Add(CreateBrowseRow(
            BoundTextBox("Audio model path", nameof(SettingsViewModel.LlamaCppAudioModelPath), "Path to audio GGUF model"),
            "Browse audio GGUF",
            BrowseLlamaCppAudioModel_Click));
        panel.Children.Add(CreateBrowseRow(
            BoundTextBox("Audio adapter/projector path", nameof(SettingsViewModel.LlamaCppAudioAdapterPath), "Optional adapter/projector path"),
            "Browse adapter",
            BrowseLlamaCppAudioAdapter_Click));
        // Context size and max output tokens must be at least 1 and have no upper limit;
        // temperature is held between 0 and 2.
        panel.Children.Add(BoundNumberBox("Audio context size", nameof(SettingsViewModel.LlamaCppAudioContextSize), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Audio max output tokens", nameof(SettingsViewModel.LlamaCppAudioMaxOutputTokens), 1, double.NaN));
        panel.Children.Add(BoundNumberBox("Audio temperature", nameof(SettingsViewModel.LlamaCppAudioTemperature), 0, 2));
        panel.Children.Add(BoundComboBox("Default language", ViewModel.LlamaCppAudioLanguageOptions, nameof(SettingsViewModel.LlamaCppAudioDefaultLanguage)));
        AddAudioRuntimeControls(panel);
        return panel;
    }

    /// <summary>
    /// Callers append their controls after the title and subtitle, which are always the first two
    /// children. MaxWidth keeps the form from stretching past 860 pixels on wide windows.
    /// </summary>
    private StackPanel CreateSettingsPanel(string title, string subtitle)
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 860 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = subtitle, Foreground = new SolidColorBrush(Colors.DimGray), TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    /// <summary>
    /// The top margin of 10 separates the header from the control above it, while the panel's own
    /// spacing of 12 still applies.
    /// </summary>
    private static void AddSettingsSectionHeader(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0)
        });
    }

    /// <summary>
    /// If folderPath is null or whitespace, the panel shows the fallback sentence instead of the
    /// path.
    /// </summary>
    private Border CreateModelLibraryReferencePanel(string title, string folderPath, string note)
    {
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(folderPath) ? "No model folder configured yet." : folderPath,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = note,
            FontSize = 13,
            Foreground = new SolidColorBrush(Colors.DimGray),
            TextWrapping = TextWrapping.Wrap
        });
        var modelFolderButton = new Button
        {
            Content = "Open Standard model folder",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The button reads ViewModel.LlamaCppModelFolder at click time, not the folderPath shown
        // above. So on the Whisper panel it opens the Standard folder even though the Whisper
        // folder is the one displayed.
        modelFolderButton.Click += (_, _) => OpenExistingPath(ViewModel.LlamaCppModelFolder, "The selected Standard model folder does not exist.");
        content.Children.Add(modelFolderButton);
        return new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = content
        };
    }

    /// <summary>
    /// TwoWay with PropertyChanged writes every keystroke back to the view model, not only when the
    /// box loses focus.
    /// </summary>
    private TextBox BoundTextBox(string header, string path, string placeholder = "")
    {
        var textBox = new TextBox
        {
            Header = header,
            PlaceholderText = placeholder,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        textBox.SetBinding(TextBox.TextProperty, CreateBinding(path, BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged));
        return textBox;
    }

    /// <summary>
    /// NaN is used as "leave unset", so only real numbers become limits. For example, (0, NaN) sets
    /// Minimum to 0 and leaves Maximum at the control's default.
    /// </summary>
    private NumberBox BoundNumberBox(string header, string path, double minimum = double.NaN, double maximum = double.NaN)
    {
        var numberBox = new NumberBox
        {
            Header = header,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (!double.IsNaN(minimum))
        {
            numberBox.Minimum = minimum;
        }

        if (!double.IsNaN(maximum))
        {
            numberBox.Maximum = maximum;
        }

        numberBox.SetBinding(NumberBox.ValueProperty, CreateBinding(path, BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged));
        return numberBox;
    }

    /// <summary>
    /// SelectedItem is bound directly, so a selection shows only when the view model value matches
    /// an item in itemsSource.
    /// </summary>
    private ComboBox BoundComboBox(string header, object itemsSource, string selectedPath)
    {
        var comboBox = new ComboBox
        {
            Header = header,
            ItemsSource = itemsSource,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        comboBox.SetBinding(Selector.SelectedItemProperty, CreateBinding(selectedPath, BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged));
        return comboBox;
    }

    private CheckBox BoundCheckBox(string content, string path)
    {
        var checkBox = new CheckBox { Content = content };
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, CreateBinding(path, BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged));
        return checkBox;
    }

    /// <summary>
    /// The defaults give a one-way binding with the framework's default update timing. The setters
    /// pass TwoWay and PropertyChanged explicitly where edits must flow back.
    /// </summary>
    private static Binding CreateBinding(string path, BindingMode mode = BindingMode.OneWay, UpdateSourceTrigger trigger = UpdateSourceTrigger.Default) => new()
    {
        Path = new PropertyPath(path),
        Mode = mode,
        UpdateSourceTrigger = trigger
    };

    /// <summary>
    /// The input stays in column 0, the star column, because Grid.SetColumn is never called for it,
    /// and the button takes the auto-sized column 1. Aligning the button to the bottom lines it up
    /// with the text box itself rather than with the box's header.
    /// </summary>
    private static Grid CreateBrowseRow(UIElement input, string buttonText, RoutedEventHandler clickHandler)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(input);

        var button = new Button { Content = buttonText, VerticalAlignment = VerticalAlignment.Bottom };
        button.Click += clickHandler;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    private Grid CreatePathSourceHintRow(string hintPropertyName, string pathPropertyName)
    {
        // The top margin of -6 pulls the hint up toward the path box added just before it.
        var grid = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, -6, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var hint = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.DimGray),
            TextWrapping = TextWrapping.Wrap
        };
        // The hint is bound one-way to the named hint property, so it updates when the view model
        // raises a change for that property.
        hint.SetBinding(TextBlock.TextProperty, CreateBinding(hintPropertyName, BindingMode.OneWay, UpdateSourceTrigger.Default));
        grid.Children.Add(hint);

        var standardButton = new Button
        {
            Content = "Use Standard",
            Padding = new Thickness(8, 2, 8, 2)
        };
        standardButton.Click += async (_, _) =>
        {
            // The path is first switched back to the Standard source, and only then are inherited
            // paths reapplied. Reapplying first would leave this path out, since it was still
            // marked as its own source.
            ViewModel.UseStandardPathSource(pathPropertyName);
            await ViewModel.ApplyStandardFolderInheritedPathsAsync();
        };
        Grid.SetColumn(standardButton, 1);
        grid.Children.Add(standardButton);

        var installButton = new Button
        {
            Content = "Installation Manager",
            Padding = new Thickness(8, 2, 8, 2)
        };
        // The property name picks which module the Installation Manager opens for, through
        // ModuleForAdvancedPath.
        installButton.Click += async (_, _) => await ShowInstallationManagerAsync(ModuleForAdvancedPath(pathPropertyName));
        Grid.SetColumn(installButton, 2);
        grid.Children.Add(installButton);

        return grid;
    }

    /// <summary>
    /// Unknown names fall through to LargeLanguageModel. For example, LlamaCppWhisperModelPath maps
    /// to AudioSpeech, while a name not listed here, such as LlamaCppAudioModelPath, maps to
    /// LargeLanguageModel.
    /// </summary>
    private static AiModuleKind ModuleForAdvancedPath(string pathPropertyName) => pathPropertyName switch
    {
        nameof(SettingsViewModel.LlamaCppVisionModelPath) or nameof(SettingsViewModel.LlamaCppMmprojPath) => AiModuleKind.ImageVision,
        nameof(SettingsViewModel.LlamaCppWhisperExecutablePath) or nameof(SettingsViewModel.LlamaCppWhisperModelPath) => AiModuleKind.AudioSpeech,
        _ => AiModuleKind.LargeLanguageModel
    };
    /// <summary>
    /// Buttons are laid out left to right in argument order, and each handler is attached as given,
    /// with no wrapping.
    /// </summary>
    private static StackPanel CreateButtonRow(params (string Content, RoutedEventHandler Handler)[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (content, handler) in buttons)
        {
            var button = new Button { Content = content };
            button.Click += handler;
            panel.Children.Add(button);
        }

        return panel;
    }

    private void AddCommonRuntimeControls(StackPanel panel)
    {
        var deviceSelector = BoundComboBox("Device", ViewModel.LlamaCppDeviceOptions, nameof(SettingsViewModel.LlamaCppSelectedDeviceOption));
        // DisplayMemberPath makes the list show each option's DisplayText, while SelectedItem
        // still binds the whole LlamaCppDeviceOption object.
        deviceSelector.DisplayMemberPath = nameof(LlamaCppDeviceOption.DisplayText);
        panel.Children.Add(deviceSelector);
        panel.Children.Add(new TextBlock
        {
            Text = "Test runtime uses the saved and verified configuration. Save and verify runtime or model changes before testing.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(BoundCheckBox("Warm-load default model on app start", nameof(SettingsViewModel.LlamaCppWarmLoadDefaultModel)));
        var buttonRow = CreateButtonRow(
            ("Refresh devices", RefreshLlamaCppDevices_Click),
            ("Run Hardware Check", async (_, _) => await ShowHardwareCheckDialogAsync()),
            ("Test Runtime", TestLlamaCppRuntime_Click),
            ("Test Completion", TestLlamaCppCompletion_Click),
            ("Start", StartLlamaCppRuntime_Click),
            ("Stop", StopLlamaCppRuntime_Click),
            ("Restart", RestartLlamaCppRuntime_Click),
            ("Refresh", RefreshLlamaCppRuntimeStatus_Click));

        // Buttons are matched by their label text, so renaming "Stop" would also bind it. As
        // written, Stop keeps its default enabled state whatever RuntimeCommandsAvailable says,
        // while every other button in this row follows that property.
        foreach (var button in buttonRow.Children.OfType<Button>().Where(button => !string.Equals(button.Content?.ToString(), "Stop", StringComparison.Ordinal)))
        {
            button.SetBinding(IsEnabledProperty, CreateBinding(nameof(SettingsViewModel.RuntimeCommandsAvailable), BindingMode.OneWay, UpdateSourceTrigger.Default));
        }

        panel.Children.Add(buttonRow);
        panel.Children.Add(CreateRuntimeStatusPanel());
        panel.Children.Add(CreateButtonRow(
            ("Open logs folder", OpenLlamaCppLogsFolder_Click),
            ("Open runtime log", OpenLlamaCppRuntimeLog_Click),
            ("Open request metadata log", OpenLlamaCppRequestLog_Click),
            ("Open OCR diagnostics log", OpenLlamaCppOcrDiagnosticsLog_Click)));
    }

    /// <summary>
    /// The row of audio buttons has no IsEnabled binding, unlike the common runtime row.
    /// </summary>
    private void AddAudioRuntimeControls(StackPanel panel)
    {
        panel.Children.Add(CreateButtonRow(
            ("Test audio runtime", TestLlamaCppAudioRuntime_Click),
            ("Clear saved audio runtime verification", ClearSavedAudioRuntimeVerification_Click),
            ("Open local runtime store folder", OpenLocalRuntimeStoreFolder_Click),
            ("Copy audio diagnostics", CopyAudioDiagnostics_Click),
            ("Open audio diagnostics log", OpenLlamaCppAudioDiagnosticsLog_Click),
            ("Open audio process trace log", OpenAudioProcessTraceLog_Click)));
        // The status text is copied once when the panel is built and is not bound, so it does not
        // refresh after a test runs.
        panel.Children.Add(new TextBlock
        {
            Text = ViewModel.LlamaCppAudioTranscriptionStatusText,
            TextWrapping = TextWrapping.Wrap
        });
    }
}
