/*
 * Builds the AI module management dialog: a model library card with a folder guide and a
 * detected/configured/verified panel, followed by module cards grouped under status headings. Each
 * library action changes view model state and then runs the same rebuild, which clears and refills
 * both panels. RefreshLocalModelScanAsync rescans through the view model and rebuilds only when
 * the page already holds both panels. Handlers for the hardware check dialog and the closing
 * handler of the text AI setup window also live here, reading state that the code that creates
 * them assigns to their fields.
 */
using NorraVio.Application.Ai;
using System.Net.Http;
using System.Text.Json;
using NorraVio.Security.Entitlements;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Application = Microsoft.UI.Xaml.Application;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherTimer = Microsoft.UI.Xaml.DispatcherTimer;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Border = Microsoft.UI.Xaml.Controls.Border;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using ContentDialogResult = Microsoft.UI.Xaml.Controls.ContentDialogResult;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using PasswordBox = Microsoft.UI.Xaml.Controls.PasswordBox;
using ProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using ProgressRing = Microsoft.UI.Xaml.Controls.ProgressRing;
using Page = Microsoft.UI.Xaml.Controls.Page;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using Window = Microsoft.UI.Xaml.Window;
using ToolTip = Microsoft.UI.Xaml.Controls.ToolTip;
using ContentPresenter = Microsoft.UI.Xaml.Controls.ContentPresenter;
using WindowId = Microsoft.UI.WindowId;


namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Opens module management: the model library card and the module cards, built by one
    /// rebuild that the library card's buttons run again after each change.
    /// </summary>
    private async Task ShowModuleManagementDialogAsync(AiPipelineKind? focusKind = null)
    {
        // A null focusKind clears any earlier focus. Otherwise the pipeline kind is mapped to a
        // module kind before anything is built.
        DiagnosticsFocusModuleKind = focusKind is null ? null : ToModuleKind(focusKind.Value);
        // The summary string is copied in now, so a later change to diagnosticsScanSummary does
        // not reach this instance until it is rebuilt.
        var management = new ModuleManagementContent { page = this, libraryPanel = new StackPanel { Spacing = 12 }, cardsPanel = new StackPanel { Spacing = 12 }, lastScanSummary = diagnosticsScanSummary };
        management.dialog = new ContentDialog
        {
            Title = "AI modules",
            Content = new ScrollViewer
            {
                Content = new StackPanel { Spacing = 12, Children = { management.libraryPanel, management.cardsPanel } },
                MaxHeight = 600,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        // Filling the panels before ShowAsync means the dialog opens already populated. ShowAsync
        // then waits until the dialog closes.
        await management.RebuildAsync();
        await management.dialog.ShowAsync();
    }

    private async Task RefreshLocalModelScanAsync(LocalModelScanReason reason)
    {
        await ViewModel.RefreshLocalModelScanAsync(reason);
        // The view model scan runs either way. Without both panels there is nothing on screen to
        // refresh.
        if (libraryPanel is null || cardsPanel is null)
        {
            return;
        }

        // A short-lived instance reuses the existing panels and diagnosticsDialog, so its card
        // callbacks hide that dialog.
        await new ModuleManagementContent { page = this, libraryPanel = libraryPanel, cardsPanel = cardsPanel, lastScanSummary = diagnosticsScanSummary, dialog = diagnosticsDialog }.RebuildAsync();
    }

    private sealed partial class ModuleManagementContent
    {
        /// <summary>
        /// These are set through an object initializer. The null! fields must be assigned before
        /// RebuildAsync runs, while dialog may stay null because every use goes through ?.
        /// </summary>
        public SettingsPage page = null!;
        public StackPanel libraryPanel = null!;
        public StackPanel cardsPanel = null!;
        public string lastScanSummary = string.Empty;
        public ContentDialog? dialog;

        internal async Task ChooseLibraryFolderAsync()
        {
            // A null folder means nothing was picked, so the library folder stays as it was and no
            // rebuild happens.
            var folder = await PickFolderAsync();
            if (folder is not null)
            {
                await page.ViewModel.SetModelLibraryFolderAsync(folder);
                await RebuildAsync();
            }
        }

        internal Task OpenLibraryFolderAsync()
        {
            // Opening the folder is synchronous. A completed task is returned so it fits the same
            // Func<Task> slot as the other card actions.
            page.OpenExistingPath(page.ViewModel.LlamaCppModelFolder, "The selected Standard model folder does not exist.");
            return Task.CompletedTask;
        }

        internal async Task CreateMissingFoldersAsync()
        {
            await page.ViewModel.CreateMissingModelLibraryFoldersAsync();
            await RebuildAsync();
        }

        internal async Task RebuildAsync()
        {
            libraryPanel.Children.Clear();
            // RebuildAsync passes itself as the card's refresh action, so any button on the card
            // can redraw both panels.
            libraryPanel.Children.Add(page.CreateModelLibraryManagementCard(ChooseLibraryFolderAsync, OpenLibraryFolderAsync, CreateMissingFoldersAsync, RebuildAsync));
            libraryPanel.Children.Add(page.CreateFolderGuidePanel());
            libraryPanel.Children.Add(page.CreateDetectedConfiguredVerifiedPanel());
            // Blank or whitespace-only summaries are left out, so the scan result row only appears
            // after a scan has produced text.
            if (!string.IsNullOrWhiteSpace(lastScanSummary))
            {
                libraryPanel.Children.Add(CreateTextBlock("Scan result", lastScanSummary, true));
            }

            // The cards are cleared before the awaited scan, so the panel stays empty while the
            // scan runs.
            cardsPanel.Children.Clear();
            IReadOnlyList<AiModuleScanResult> scan = await page.ViewModel.ScanAiModulesAsync();
            // Planned modules are dropped. Sorting first by StatusGroupOrder of the group name and
            // then by Kind keeps each status group contiguous, which the GroupBy below depends on
            // to emit one heading per group.
            List<AiModuleScanResult> modules = scan
                .Where(module => !module.IsPlanned)
                .OrderBy(module => StatusGroupOrder(module.StatusGroup))
                .ThenBy(module => module.Kind)
                .ToList();
            IReadOnlyList<AiAssetState> assets = await page.ViewModel.GetAiAssetStatesAsync();
            // Assets are indexed by module kind once, so each card can look up its own assets
            // without rescanning the whole list.
            Dictionary<AiModuleKind, List<AiAssetState>> assetsByModule = assets
                .GroupBy(asset => asset.ModuleKind)
                .ToDictionary(group => group.Key, group => group.ToList());

            // GroupBy keeps the order in which each key first appears, so the headings follow the
            // sorted order above.
            foreach (IGrouping<string, AiModuleScanResult> group in modules.GroupBy(module => module.StatusGroup))
            {
                cardsPanel.Children.Add(new TextBlock
                {
                    Text = group.Key,
                    FontSize = 18,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                });
                foreach (AiModuleScanResult module in group)
                {
                    // A module with no recorded assets gets an empty list rather than null.
                    cardsPanel.Children.Add(page.CreateModuleManagementCard(
                        module,
                        assetsByModule.TryGetValue(module.Kind, out List<AiAssetState>? states) ? states : [],
                        async () =>
                        {
                            // The management dialog is hidden before the next view opens, because
                            // WinUI allows only one ContentDialog open at a time.
                            dialog?.Hide();
                            await page.OpenTechnicalSettingsAsync(ToPipelineKind(module.Kind));
                        },
                        async () => await page.VerifyModuleFromManagementAsync(module),
                        async () => await page.OpenModuleFolderAsync(module),
                        async () =>
                        {
                            dialog?.Hide();
                            await page.ShowFailedScanDiagnosticsAsync(module);
                        }));
                }
            }
        }
    }

    /// <summary>
    /// The caller fills these fields before wiring the handlers to the hardware check dialog's
    /// buttons.
    /// </summary>
    private sealed class HardwareCheckDialogHandlers
    {
        public ContentDialog hardwareDialog;
        public LocalHardwareRecommendation recommendation;
        public SettingsPage page;
        public LocalHardwareSummary summary;

        internal async void OnApplyRecommendationClick(object sender, RoutedEventArgs e)
        {
            // The hardware dialog is hidden first so that the confirmation dialog can open.
            hardwareDialog?.Hide();
            var confirm = new ContentDialog
            {
                Title = "Apply hardware recommendation?",
                Content = new TextBlock
                {
                    Text = $"Use {recommendation.RecommendedDeviceId} {recommendation.RecommendedDeviceName} for controlled llama.cpp?\n\nNorraVio will use this device when starting controlled llama.cpp. You can change it later in llama.cpp settings.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Apply recommendation",
                CloseButtonText = "Cancel",
                XamlRoot = page.XamlRoot
            };
            // If the user confirms, the recommendation is applied and the hardware check is shown
            // again with the updated state. Cancel leaves both dialogs closed.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                await page.ViewModel.ApplyHardwareRecommendationAsync(recommendation);
                await page.ShowHardwareCheckDialogAsync();
            }
        }

        internal async void OnOpenLlamaSettingsClick(object sender, RoutedEventArgs e)
        {
            hardwareDialog?.Hide();
            await page.OpenTechnicalSettingsAsync(AiPipelineKind.LargeLanguageModel);
        }

        internal void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
        {
            // The diagnostics summary is placed on the clipboard as plain text, and a status
            // message confirms the copy.
            var package = new DataPackage();
            package.SetText(summary.DiagnosticsSummary);
            Clipboard.SetContent(package);
            page.ViewModel.SetStatus("Hardware Check diagnostics copied to clipboard.");
        }
    }

    private sealed partial class TextAiSetupWindow
    {
        /// <summary>
        /// This is the shared state of one text AI setup window. The closing handler reads the
        /// guard, the lifetime token source and the window.
        /// </summary>
        public WindowLifetimeGuard windowGuard;
        public bool closed;
        public CancellationTokenSource lifetime;
        public Window window;
        public SettingsPage page;
        public TextBlock status;
        public bool busy;
        public Microsoft.UI.Xaml.Controls.ScrollViewer scroll;
        public ProgressBar progress;
        public StackPanel footer;
        public CancellationTokenSource operation;
        public TextSetupDraft draft;
        public TextAiSetupService service;
        public MachineAiConfiguration current;
        public NorraVio.Models.LlamaCppSettings settings;
        public int step;
        public StackPanel body;
        public TextBlock heading;
        public Func<string, bool> textPredicate;
        public Action refreshView;

        /// <summary>
        /// Closing marks the guard and sets closed, then cancels lifetime so work tied to it can
        /// stop. It also removes the window from TextSetupWindows.
        /// </summary>
        internal void OnAppWindowClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            windowGuard.BeginClose();
            closed = true;
            lifetime.Cancel();
            TextSetupWindows.Clear(window);
            // The static reference is cleared only while it still holds this window's guard, so a
            // guard stored by a different window is kept.
            if (ReferenceEquals(_textAiSetupLifetime, windowGuard)) _textAiSetupLifetime = null;
        }
    }
}
