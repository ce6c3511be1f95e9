/*
 * Builds parts of the settings page in code: a four-column grid of llama.cpp runtime status values
 * bound one-way to the view model, an expander of advanced llama.cpp options, a model library card
 * with folder actions, and two help panels of fixed text. Every bound control names its view model
 * property with nameof, so renaming a property updates the binding path with it. Module actions
 * pick the view model test that matches the module kind, or show a message dialog instead. The
 * model library card reads folder state once, when it is built, so its text, OK/Missing marks and
 * button states show that moment until the card is built again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai.Runtime;
using Microsoft.UI.Xaml.Data;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Lays out label/value pairs two per row. Columns 0 and 2 are fixed 180-pixel label columns,
    /// and columns 1 and 3 share the remaining width equally as star columns. The four auto-height
    /// rows match the four AddStatusRow calls below. A fifth status row needs another
    /// RowDefinition; otherwise the Grid clamps its row index to the last row and the texts
    /// overlap.
    /// </summary>
    private Grid CreateRuntimeStatusPanel()
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 4; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddStatusRow(grid, 0, "Runtime status", nameof(ViewModel.LlamaCppRuntimeStatusText), "Model tier", nameof(ViewModel.LlamaCppRuntimeModelTierText));
        AddStatusRow(grid, 1, "Model", nameof(ViewModel.LlamaCppRuntimeModelFileName), "Context / Port", nameof(ViewModel.LlamaCppRuntimeContextSizeText));
        AddStatusRow(grid, 2, "Process id", nameof(ViewModel.LlamaCppRuntimeProcessIdText), "Port", nameof(ViewModel.LlamaCppRuntimePortText));
        AddStatusRow(grid, 3, "Health", nameof(ViewModel.LlamaCppRuntimeHealthText), "Last issue", nameof(ViewModel.LlamaCppRuntimeLastErrorText));
        return grid;
    }

    /// <summary>
    /// Fills one grid row in order: label, bound value, label, bound value, in columns 0 to 3. The
    /// pathA and pathB arguments are view model property names that CreateBinding turns into
    /// bindings.
    /// </summary>
    private void AddStatusRow(Grid grid, int row, string labelA, string pathA, string labelB, string pathB)
    {
        AddGridText(grid, labelA, row, 0, bold: true);
        AddBoundGridText(grid, pathA, row, 1);
        AddGridText(grid, labelB, row, 2, bold: true);
        AddBoundGridText(grid, pathB, row, 3);
    }

    /// <summary>
    /// Static because it reads no page state. Labels become SemiBold only when bold is true.
    /// Wrapping lets a long label make its auto-height row taller instead of being cut off.
    /// </summary>
    private static void AddGridText(Grid grid, string text, int row, int column, bool bold)
    {
        var textBlock = new TextBlock { Text = text, FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(textBlock, row);
        Grid.SetColumn(textBlock, column);
        grid.Children.Add(textBlock);
    }

    /// <summary>
    /// The binding is OneWay, so view model changes update the text and nothing the user does flows
    /// back. The update trigger only matters for two-way bindings, so Default has no effect here.
    /// </summary>
    private void AddBoundGridText(Grid grid, string path, int row, int column)
    {
        var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
        textBlock.SetBinding(TextBlock.TextProperty, CreateBinding(path, BindingMode.OneWay, UpdateSourceTrigger.Default));
        Grid.SetRow(textBlock, row);
        Grid.SetColumn(textBlock, column);
        grid.Children.Add(textBlock);
    }

    /// <summary>
    /// Each control is built by a Bound* helper from a label and a view model property name. Every
    /// number box passes 1 as the lower value and double.NaN as the upper one. The controls appear
    /// top to bottom in the order they are added.
    /// </summary>
    private Expander CreateAdvancedLlamaOptionsPanel()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(BoundTextBox("Runtime folder", nameof(ViewModel.LlamaCppRuntimeFolder), "Runtime folder"));
        stack.Children.Add(BoundNumberBox("Batch size", nameof(ViewModel.LlamaCppBatchSize), 1, double.NaN));
        stack.Children.Add(BoundNumberBox("Light context size", nameof(ViewModel.LlamaCppLightContextSize), 1, double.NaN));
        stack.Children.Add(BoundNumberBox("Performance context size", nameof(ViewModel.LlamaCppPerformanceContextSize), 1, double.NaN));
        stack.Children.Add(BoundCheckBox("Auto-start runtime on app launch", nameof(ViewModel.LlamaCppAutoStartOnAppLaunch)));
        stack.Children.Add(BoundCheckBox("Use mmap", nameof(ViewModel.LlamaCppUseMmap)));
        stack.Children.Add(BoundCheckBox("Use mlock", nameof(ViewModel.LlamaCppUseMlock)));
        stack.Children.Add(BoundCheckBox("Flash Attention", nameof(ViewModel.LlamaCppUseFlashAttention)));
        stack.Children.Add(BoundCheckBox("Disable reasoning", nameof(ViewModel.LlamaCppDisableReasoning)));
        stack.Children.Add(BoundNumberBox("Physical batch size", nameof(ViewModel.LlamaCppPhysicalBatchSize), 1, double.NaN));
        stack.Children.Add(BoundNumberBox("Max concurrent predictions", nameof(ViewModel.LlamaCppMaxConcurrentPredictions), 1, double.NaN));
        stack.Children.Add(BoundCheckBox("Runtime logging", nameof(ViewModel.LlamaCppEnableRuntimeLogging)));
        stack.Children.Add(BoundCheckBox("Request metadata logging", nameof(ViewModel.LlamaCppEnableRequestMetadataLogging)));
        stack.Children.Add(BoundCheckBox("Allow automatic Performance model routing", nameof(ViewModel.LlamaCppAllowAutomaticPerformanceModelRouting)));
        stack.Children.Add(BoundTextBox("Extra llama-server arguments", nameof(ViewModel.LlamaCppExtraArguments), "Extra llama-server arguments"));
        // The options are grouped in an Expander, which starts collapsed by default, so they stay
        // hidden until the user opens them.
        return new Expander { Header = "Advanced llama.cpp options", Content = stack };
    }

    /// <summary>
    /// The test for audio and for the language model is awaited before RefreshAiPipelineCards, so
    /// the cards show the result of that test. The Image/Vision kind and any other kind only show a
    /// message dialog, and the cards are not refreshed.
    /// </summary>
    private async Task VerifyModuleFromManagementAsync(AiModuleScanResult module)
    {
        switch (module.Kind)
        {
            case AiModuleKind.AudioSpeech:
                await ViewModel.TestAudioRuntimeAsync();
                ViewModel.RefreshAiPipelineCards();
                break;
            case AiModuleKind.LargeLanguageModel:
                // Runtime choice depends on the processing mode string, compared
                // case-insensitively. Any mode other than ControlledLlamaCppServer falls back to
                // the generic eldeNor connection test.
                if (string.Equals(ViewModel.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
                {
                    await ViewModel.TestLlamaCppRuntimeAsync();
                }
                else
                {
                    await ViewModel.TestEldeNorConnectionAsync();
                }
                ViewModel.RefreshAiPipelineCards();
                break;
            case AiModuleKind.ImageVision:
                await ShowMessageDialogAsync("Image/Vision verification", "Verification for this module is not available in advanced diagnostics yet. Open settings to test this configuration.");
                break;
            default:
                await ShowMessageDialogAsync(module.DisplayName, "This module is planned and not available in this version.");
                break;
        }
    }

    /// <summary>
    /// The ExpectedFolderExists flag is checked first, and a dialog is shown when it is false. When
    /// the flag is true, OpenExistingPath receives the same message text to use if the path cannot
    /// be opened.
    /// </summary>
    private async Task OpenModuleFolderAsync(AiModuleScanResult module)
    {
        if (!module.ExpectedFolderExists)
        {
            await ShowMessageDialogAsync(module.DisplayName, "The expected folder does not exist yet.");
            return;
        }

        OpenExistingPath(module.ExpectedFolderPath, "The expected folder does not exist yet.");
    }

    /// <summary>
    /// Gives each status group a sort key. The string match is exact and case-sensitive, so any
    /// other name, for example "ready" in lower case, gets 4 and sorts after "Coming later".
    /// </summary>
    private static int StatusGroupOrder(string group) => group switch
    {
        "Ready" => 0,
        "Needs setup" => 1,
        "Needs verification" => 2,
        "Coming later" => 3,
        _ => 4,
    };

    /// <summary>
    /// The four delegates come from the caller, and this card only connects them to its buttons.
    /// Folder state and the missing-subfolder list are read once, when the card is built. After
    /// choosing a folder or creating folders, the card must be built again to show the new state.
    /// </summary>
    private Border CreateModelLibraryManagementCard(Func<Task> chooseFolder, Func<Task> openFolder, Func<Task> createMissingFolders, Func<Task> refreshScan)
    {
        var folder = ViewModel.LlamaCppModelFolder;
        var hasFolder = !string.IsNullOrWhiteSpace(folder);
        // ToList takes one snapshot of the missing subfolders. The logging below and the create
        // button's click handler both use this snapshot, so the count logged on a later click is
        // the count from when the card was built.
        var missing = GetMissingModelLibrarySubfolders().ToList();
        LogModelLibraryEvent("ModelLibraryCardShown", $"ModelFolderConfigured={hasFolder}; MissingSubfolderCount={missing.Count}");
        if (!hasFolder)
        {
            LogModelLibraryEvent("ModelLibraryFolderMissing");
        }
        LogModelLibraryEvent("ModelLibraryExpectedSubfoldersShown", $"ExpectedSubfolderCount={ExpectedModelLibrarySubfolders.Length}");
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = "Local Model Folder", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = hasFolder
                ? $"NorraVio looks for eldeNor model files in this folder.\n\nCurrent folder:\n{folder}"
                : "No local model folder is configured yet.\n\nChoose a folder where NorraVio should look for eldeNor model files.",
            TextWrapping = TextWrapping.Wrap,
        });
        if (hasFolder)
        {
            // For each expected subfolder, '/' in its Directory is replaced with the platform
            // separator, the result is joined to the model folder, and the line shows "OK" or
            // "Missing", the name, and then the label if one is set. For example, "speech/whisper"
            // becomes "speech\whisper" on Windows. The null-forgiving folder! depends on hasFolder
            // being true in this branch.
            stack.Children.Add(new TextBlock
            {
                Text = "Expected subfolders:\n" + string.Join("\n", ExpectedModelLibrarySubfolders.Select(item => $"{(Directory.Exists(Path.Combine(folder!, item.Directory.Replace('/', Path.DirectorySeparatorChar))) ? "OK" : "Missing")}  {item.Name}{(string.IsNullOrWhiteSpace(item.Label) ? string.Empty : $"       {item.Label}")}")),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            // An empty missing list gives the plain "ready" text. Any missing subfolder switches
            // to the longer text in SemiBold, which says that creating folders does not move or
            // download model files.
            stack.Children.Add(new TextBlock
            {
                Text = missing.Count == 0
                    ? "Folder structure is ready. Creating folders does not download models."
                    : "Some expected subfolders are missing.\nNorraVio can create the folder structure without moving or downloading model files.\n\nCreating folders does not download models.",
                FontWeight = missing.Count == 0 ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var chooseButton = new Button { Content = "Choose folder" };
        chooseButton.Click += async (_, _) => await chooseFolder();
        actionRow.Children.Add(chooseButton);

        // Open folder and Create missing folders are enabled only when a folder is configured.
        // Choose folder and Refresh scan are always enabled.
        var openButton = new Button { Content = "Open folder", IsEnabled = hasFolder };
        openButton.Click += async (_, _) => await openFolder();
        actionRow.Children.Add(openButton);

        var createButton = new Button { Content = "Create missing folders", IsEnabled = hasFolder };
        // The click event is logged first, with the snapshot count, and then the caller's delegate
        // is awaited.
        createButton.Click += async (_, _) =>
        {
            LogModelLibraryEvent("ModelLibraryCreateMissingFoldersClicked", $"MissingSubfolderCount={missing.Count}");
            await createMissingFolders();
        };
        actionRow.Children.Add(createButton);

        var refreshButton = new Button { Content = "Refresh scan" };
        refreshButton.Click += async (_, _) => await refreshScan();
        actionRow.Children.Add(refreshButton);
        stack.Children.Add(actionRow);
        stack.Children.Add(new TextBlock
        {
            Text = "Refresh scan checks the model folder again. It does not download files and does not change your selected provider, models, or device.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        return new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = stack,
        };
    }

    private Border CreateFolderGuidePanel()
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = "Where should files go?",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // These folder names are fixed text. The OK/Missing check uses
        // ExpectedModelLibrarySubfolders, so changing the expected layout means updating both
        // places.
        stack.Children.Add(new TextBlock
        {
            Text =
                "Text models:\n" +
                "  llm/\n" +
                "  Example: *.gguf\n\n" +
                "Vision models and projectors:\n" +
                "  vision/\n" +
                "  Example: vision model *.gguf and matching mmproj *.gguf\n\n" +
                "Whisper speech models:\n" +
                "  speech/whisper/\n" +
                "  Example: *.bin or supported *.gguf\n\n" +
                "Future downloads:\n" +
                "  downloads/\n" +
                "  Not used yet.\n\n" +
                "Future manifests:\n" +
                "  manifests/\n" +
                "  Not used yet.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        return CreateStepBorder(stack);
    }

    private Border CreateDetectedConfiguredVerifiedPanel()
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = "What do these states mean?",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // Describes the detected, configured and verified states in fixed text. This panel does
        // not compute or show any module's actual state.
        stack.Children.Add(new TextBlock
        {
            Text =
                "Detected locally:\nNorraVio found files in the model folder.\n\n" +
                "Configured:\nA specific file is selected in Settings or a setup assistant.\n\n" +
                "Verified locally:\nNorraVio successfully tested this setup on this computer.\n\n" +
                "Large Language Model:\nA text model can be configured before a runtime test has been run.\n\n" +
                "Image/Vision:\nImage/Vision can be configured, but OCR quality is not automatically verified just because files exist.\n\n" +
                "Audio/Speech:\nSpeech transcription becomes verified only after Test audio runtime succeeds for the current whisper.cpp settings.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        return CreateStepBorder(stack);
    }
}
