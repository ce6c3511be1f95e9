/*
 * Builds the Text AI setup wizard for the settings page in code, with its controls and state held
 * on one TextAiSetupWindow instance. ShowTextAiSetupWindow reuses a window already registered as
 * open, or creates one, seeds a TextSetupDraft from the service's current configuration, lays out
 * the scroll, progress and footer rows, then renders. RenderDialog rebuilds heading, body and
 * footer from the current step and draft on every step change or rescan. Buttons made through
 * ActionButton run only after windowGuard.Allow. The last step's Verify & Use button hands off to
 * VerifyAndUseAsync.
 */
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Builds and shows the three-step Text AI setup window: choose a route, enter connection or
    /// file details, then review and verify. Settings are saved only after verification succeeds;
    /// every earlier step edits the draft alone. With preserveDetection the window opens on the
    /// review step of the files the page already detected.
    /// </summary>
    private void ShowTextAiSetupWindow(bool preserveDetection)
    {
        // A second call while a setup window is registered only re-activates it;
        // TextSetupWindows.Set further down is what registers a newly built window.
        if (TextSetupWindows.OpenWindow is { } open)
        {
            open.Activate();
            return;
        }

        var service = App.Services.GetRequiredService<TextAiSetupService>();
        // settings comes from CloneLlamaSettings, and the folder scan clones it again before
        // changing ModelFolder, so a scan edits its own object rather than this one or
        // service.Current.
        var setup = new TextAiSetupWindow
        {
            page = this,
            windowGuard = new WindowLifetimeGuard(),
            lifetime = new CancellationTokenSource(),
            window = new Window { Title = "Set up Text AI" },
            status = new TextBlock { TextWrapping = TextWrapping.Wrap },
            heading = new TextBlock { TextWrapping = TextWrapping.Wrap },
            body = new StackPanel { Spacing = 12 },
            service = service,
            current = service.Current,
            settings = MachineAiConfiguration.CloneLlamaSettings(service.Current.LlamaCppSettings),
        };
        setup.draft = TextSetupDraft.From(setup.current);
        // For example, with preserveDetection true and a configuration whose provider is
        // ControlledLlamaCppServer, the draft route is Manual and the wizard opens on step 2. A
        // Service route, or preserveDetection false, starts on step 0.
        setup.step = preserveDetection && setup.draft.Route == "Manual" ? 2 : 0;
        setup.scroll = new ScrollViewer { Content = new StackPanel { Spacing = 12, Children = { setup.heading, setup.body, setup.status } }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
        setup.progress = new ProgressBar { IsIndeterminate = true, Margin = new Thickness(24, 0, 24, 12), Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(setup.progress, "Working");
        setup.footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 24, 20), Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var window = setup.window;
        window.AppWindow.Closing += setup.OnAppWindowClosing;
        // Once the window has closed the guard is marked closed, and the IsOpen and Allow checks
        // in this class consult it before acting on controls.
        window.Closed += (_, _) => setup.windowGuard.MarkClosed();
        // Row 0 takes the remaining height for the scrolling content. Rows 1 and 2 size to the
        // progress bar and footer, so the footer stays in view however long the body grows.
        var mainGrid = new Grid(); mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(setup.scroll, 0); Grid.SetRow(setup.progress, 1); Grid.SetRow(setup.footer, 2); mainGrid.Children.Add(setup.scroll); mainGrid.Children.Add(setup.progress); mainGrid.Children.Add(setup.footer);
        window.Content = mainGrid; TrackSettingsWindow(window);
        TextSetupWindows.Set(window, setup.windowGuard);
        // The page keeps the same guard in _textAiSetupLifetime that TextSetupWindows receives, so
        // both refer to one open or closed state.
        _textAiSetupLifetime = setup.windowGuard;
        // Rendered before the window is shown, so the first layout already has its content.
        setup.RenderDialog(); window.Activate();
    }

    private sealed partial class TextAiSetupWindow
    {
        /// <summary>
        /// Each click asks windowGuard.Allow first, so the action is skipped whenever the guard
        /// refuses it.
        /// </summary>
        Button ActionButton(string title, Action action)
        {
            var button = new Button { Content = title };
            button.Click += (_, _) => { if (windowGuard.Allow("SetupWindow.Action")) action(); };
            return button;
        }
        TextBox Field(string title, string value, Action<string> change)
        {
            var field = new TextBox { Header = title, Text = value };
            // Every edit is written straight into the draft through change, and the status warns
            // that nothing is saved until Verify & Use runs.
            field.TextChanged += (_, _) => { change(field.Text); status.Text = "Candidate changed. Verify & Use checks and saves this selection."; };
            return field;
        }
        void SetBusy(bool value)
        {
            // After the window has closed, the busy flag and the controls are left untouched.
            if (!windowGuard.IsOpen)
            {
                return;
            }

            busy = value;
            // Disabling the scroll viewer blocks edits to every body field at once while an
            // operation runs.
            scroll.IsEnabled = !value;
            progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in footer.Children.OfType<Button>())
            {
                item.IsEnabled = !value;
            }

            // Cancel is always the last footer button (see RenderDialog). It is re-enabled here so
            // that while busy it can cancel the operation instead of staying disabled with the rest.
            footer.Children.Last().SetValue(Control.IsEnabledProperty, true);
        }
        async Task PickFile(TextBox field, string extension)
        {
            // Ignored while busy or after close, so a picker cannot open over a running operation.
            if (busy || !windowGuard.IsOpen)
            {
                return;
            }

            try
            {
                var path = await PickFileForWindowAsync(window, new[] { extension });
                // The window may have closed while the picker was open, so closed is checked again
                // after the await before writing to the field.
                if (path != null && !closed)
                {
                    field.Text = path;
                }
            }
            catch (Exception exception)
            {
                // A picker failure is reported only while the window is still open; otherwise it
                // is dropped.
                if (windowGuard.IsOpen)
                {
                    status.Text = "Could not select a file: " + exception.Message;
                }
            }
        }
        internal void RenderDialog()
        {
            if (!windowGuard.Allow("SetupWindow.Render"))
            {
                return;
            }

            // RenderDialog rebuilds the body and footer from scratch each time, so every handler
            // below is recreated and reads the current draft and step.
            body.Children.Clear(); footer.Children.Clear(); heading.Text = step == 0 ? "1. Choose your Text AI setup" : step == 1 ? "2. Connection or local models" : "3. Review and verify";
            if (step == 0)
            {
                body.Children.Add(new TextBlock { Text = "Choose one of these three ways. Advanced settings remain available at every step.", TextWrapping = TextWrapping.Wrap });
                // Item1 is the route key compared with draft.Route, Item2 the title and Item3 the
                // description shown under it.
                foreach (var item in new[]
                {
                    ("Automatic", "Automatic installation — recommended", "Download models and a compatible runtime from the repository, verify files, then activate Text AI."),
                    ("Service", "LM Studio, Ollama or another LLM service", "Connect to an OpenAI-compatible API. Your service manages its models."),
                    ("Manual", "Manual files — NorraVio local", "Select llama-server.exe and GGUF models. NorraVio starts the runtime when you use Text AI.")
                })
                {
                    var radio = new RadioButton { IsChecked = draft.Route == item.Item1, Content = new StackPanel { MaxWidth = 740, Spacing = 4, Children = { new TextBlock { Text = item.Item2, TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = item.Item3, TextWrapping = TextWrapping.Wrap, FontSize = 13 } } } };
                    // The handler captures this item's route key and passes it to
                    // UpdateTextAiPageOptions when the option is checked.
                    radio.Checked += (_, _) => UpdateTextAiPageOptions(item.Item1);
                    body.Children.Add(radio);
                }
            }
            else if (step == 1 && draft.Route == "Service")
            {
                // The endpoint and model fields write into draft.Endpoint and draft.Model on each
                // keystroke.
                var endpoint = Field("API address", draft.Endpoint, text => draft.Endpoint = text); var model = Field("Model ID", draft.Model, text => draft.Model = text); var available = new ComboBox { Header = "Available models", HorizontalAlignment = HorizontalAlignment.Stretch };
                // Both preset buttons receive the endpoint text box, so a preset is written
                // through that field and its change handler.
                body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ActionButton("LM Studio", () => UseLmStudioEndpoint(endpoint)), ActionButton("Ollama", () => UseOllamaEndpoint(endpoint)) } });
                body.Children.Add(endpoint);
                body.Children.Add(new TextBlock { Text = "Start your service first. Enter its OpenAI-compatible API base address (usually ending in /v1). This connection supports services that do not require an API key.", TextWrapping = TextWrapping.Wrap });
                body.Children.Add(model);
                // Picking an entry in the list passes both the list and the model text box to
                // SelectEndpointModel.
                available.SelectionChanged += (_, _) => SelectEndpointModel(available, model);
                body.Children.Add(available);
                var refresh = new Button { Content = "Check connection / Refresh models" };
                refresh.Click += (_, _) =>
                {
                    // This button is not built with ActionButton, so it does its own busy and open
                    // checks before browsing the endpoint.
                    if (busy || !windowGuard.IsOpen)
                    {
                        return;
                    }

                    BrowseTextAiEndpoint(available);
                };
                body.Children.Add(refresh);
            }
            else if (step == 1)
            {
                // Any step 1 whose route is not Service shows the local-files editor.
                var folder = Field("Model collection folder", draft.Folder, text => draft.Folder = text);
                body.Children.Add(folder);
                var recommended = new Button { Content = "Use recommended models from this folder" };
                recommended.Click += (_, _) =>
                {
                    try
                    {
                        var configuration = MachineAiConfiguration.CloneLlamaSettings(settings);
                        // The scan uses the folder currently typed in the draft, not the one saved
                        // in the configuration.
                        configuration.ModelFolder = draft.Folder;
                        var runtime = StandardAiAssetCatalog.FindBestExistingPath(configuration, StandardAiAssetId.LlamaServerRuntime);
                        // When no runtime is found the draft keeps the runtime it already had.
                        if (!string.IsNullOrWhiteSpace(runtime))
                        {
                            draft.Runtime = runtime;
                        }

                        var detected = new List<TextAiModelAssignment>();
                        // Each role is looked up through its own catalog asset: Light, Default as
                        // Standard, and Performance.
                        foreach (var (role, asset) in new[] { ("Light", StandardAiAssetId.TextModelLight), ("Standard", StandardAiAssetId.TextModelDefault), ("Performance", StandardAiAssetId.TextModelPerformance) })
                        {
                            var found = StandardAiAssetCatalog.FindBestExistingPath(configuration, asset);
                            if (!string.IsNullOrWhiteSpace(found))
                            {
                                detected.Add(new TextAiModelAssignment(role, found));
                            }
                        }

                        // The model list is replaced only when something was found, so an empty
                        // scan keeps the user's existing rows.
                        if (detected.Count > 0)
                        {
                            draft.Models = detected;
                        }

                        // Re-rendered before the status is set, because RenderDialog does not
                        // write the status text.
                        RenderDialog();
                        status.Text = detected.Count > 0 ? "Review the detected files and roles below." : "No recommended models found. Select your GGUF files below or use Automatic installation.";
                    }
                    catch (Exception exception)
                    {
                        // Any exception from the scan leaves the draft partly updated only if it
                        // happened after the runtime was set, and the message goes to the status
                        // line.
                        status.Text = "Could not scan folder: " + exception.Message;
                    }
                };
                body.Children.Add(recommended);
                var runtimeField = Field("Runtime — llama-server.exe", draft.Runtime, text => draft.Runtime = text);
                body.Children.Add(runtimeField);
                var browseRuntime = new Button { Content = "Browse runtime…" };
                browseRuntime.Click += (_, _) => BrowseTextAiRuntime(runtimeField);
                body.Children.Add(browseRuntime);
                // Iterating a snapshot keeps the loop independent of later changes to
                // draft.Models.
                foreach (var item in draft.Models.ToArray())
                {
                    // index is taken at render time. RemoveTextAiModel re-renders right after
                    // RemoveAt, so handlers never keep an index that has shifted.
                    var index = draft.Models.IndexOf(item); var combo = new ComboBox { Header = "Model role", ItemsSource = new[] { "Light", "Standard", "Performance" }, SelectedItem = item.Role }; combo.SelectionChanged += (_, _) => SetTextAiModelRole(index, combo); body.Children.Add(combo);
                    // Path edits go through SetTextAiModelPath with the index captured at render
                    // time.
                    var path = Field("GGUF model", item.Path, text => SetTextAiModelPath(index, text)); body.Children.Add(path);
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    var browse = new Button { Content = "Browse model…" };
                    browse.Click += (_, _) => BrowseTextAiModel(path);
                    row.Children.Add(browse); row.Children.Add(ActionButton("Remove", () => RemoveTextAiModel(index))); body.Children.Add(row);
                }
                // The new row gets the first role not yet used, checked in the order Standard,
                // Light, Performance. For example, with only a Standard row, the new row is Light.
                // The button is enabled only while fewer than three rows exist.
                var add = ActionButton("+ Add model", () => { draft.Models.Add(new TextAiModelAssignment(new[] { "Standard", "Light", "Performance" }.First(x => draft.Models.All(m => m.Role != x)), "")); RenderDialog(); }); add.IsEnabled = draft.Models.Count < 3; body.Children.Add(add);
                body.Children.Add(new TextBlock { Text = "Assign one Standard model. Light and Performance are optional; each role has one model.", TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                // Service review shows endpoint and model; any other route shows the local
                // runtime, followed by one block per model row.
                body.Children.Add(new TextBlock { Text = draft.Route == "Service" ? "Service: " + draft.Endpoint + "\nModel: " + draft.Model : "NorraVio local\nRuntime: " + draft.Runtime, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                if (draft.Route != "Service")
                {
                    foreach (var item in draft.Models)
                    {
                        body.Children.Add(new TextBlock { Text = item.Role + " model:\n" + item.Path, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                    }
                }

                // Edit always returns to step 1, whatever route is selected.
                body.Children.Add(ActionButton("Edit…", () => { step = 1; RenderDialog(); }));
                body.Children.Add(new TextBlock { Text = "Verify & Use checks this selection and saves it only on success. Quick verification does not load a large model. A full model startup test is available in Advanced settings.", TextWrapping = TextWrapping.Wrap });
            }
            // Back appears on steps 1 and 2 and steps down by one.
            if (step > 0)
            {
                footer.Children.Add(ActionButton("Back", () => { step--; RenderDialog(); }));
            }

            var advanced = new Button { Content = "Advanced…" };
            // Before opening an advanced panel the draft is copied into the page view model. For
            // Service that is the endpoint and model. For local files it is the runtime and each
            // role's path, with an empty string for a role that has no row.
            advanced.Click += (_, _) => { if (draft.Route == "Service") { page.ViewModel.AiBaseUrl = draft.Endpoint; page.ViewModel.AiModelName = draft.Model; page.ShowSettingsWindow("LLM service — Advanced", page.CreateLmStudioSettingsPanel()); } else { page.ViewModel.ManualTextRuntimePath = draft.Runtime; page.ViewModel.ManualTextModelPath = draft.Models.FirstOrDefault(x => x.Role == "Standard")?.Path ?? ""; page.ViewModel.LlamaCppLightModelPath = draft.Models.FirstOrDefault(x => x.Role == "Light")?.Path ?? ""; page.ViewModel.LlamaCppPerformanceModelPath = draft.Models.FirstOrDefault(x => x.Role == "Performance")?.Path ?? ""; page.ShowSettingsWindow("NorraVio local — Advanced", page.CreateLlamaLanguageSettingsPanel()); } };
            footer.Children.Add(advanced);
            if (step < 2)
            {
                // On the Automatic route this button opens the installation manager and never
                // advances the step.
                var next = ActionButton(draft.Route == "Automatic" ? "Open Automatic Installation Manager" : "Next", () =>
                {
                    if (draft.Route == "Automatic")
                    {
                        // The first callback runs after the manager reports a message. The second
                        // either opens a fresh wizard when this one is gone, or switches this one
                        // to Manual on step 0.
                        AiInstallationManagerWindowHost.Show(AiPipelineKind.LargeLanguageModel, async message =>
                        {
                            await page.ViewModel.ReloadTextAiConfigurationAsync(message);
                            // The installed runtime and models replace the draft, so review and
                            // Verify & Use see them rather than the files read when this window
                            // opened.
                            current = service.Current;
                            settings = MachineAiConfiguration.CloneLlamaSettings(current.LlamaCppSettings);
                            draft = TextSetupDraft.From(current);
                            RenderDialog();
                        }, () =>
                        {
                            if (closed || !windowGuard.IsOpen)
                            {
                                // A closed window cannot be reused, so a new wizard is opened
                                // without preserved detection.
                                page.ShowTextAiSetupWindow(false);
                                return;
                            }

                            draft.Route = "Manual";
                            step = 0;
                            RenderDialog();
                            if (windowGuard.Allow("SetupWindow.Activate"))
                            {
                                window.Activate();
                            }
                        });
                        return;
                    }

                    step++;
                    RenderDialog();
                });
                next.Tag = "continue";
                footer.Children.Add(next);
            }
            else
            {
                var verify = new Button { Content = "Verify & Use" };
                // Not wrapped in ActionButton; the click awaits VerifyAndUseAsync directly.
                verify.Click += async (_, _) =>
                {
                    await VerifyAndUseAsync();
                };
                footer.Children.Add(verify);
            }

            // Cancel is added last, which SetBusy relies on. While busy it cancels the running
            // operation; otherwise it closes the window.
            footer.Children.Add(ActionButton("Cancel", () => { if (busy) operation?.Cancel(); else window.Close(); }));
        }
    }

    /// <summary>
    /// Mutable, unsaved copy of the Text AI choices that the wizard edits. It is created from
    /// the machine AI configuration; only TextAiSetupService saves, after verification.
    /// </summary>
    private sealed class TextSetupDraft(string route, string endpoint, string model, string folder, string runtime, List<TextAiModelAssignment> models)
    {
        /// <summary>
        /// Every property is settable, and the wizard replaces Route, the paths and the whole
        /// Models list in place as the user edits.
        /// </summary>
        public string Route { get; set; } = route; public string Endpoint { get; set; } = endpoint; public string Model { get; set; } = model; public string Folder { get; set; } = folder; public string Runtime { get; set; } = runtime; public List<TextAiModelAssignment> Models { get; set; } = models;
        /// <summary>
        /// The draft only ever starts on Manual (the controlled llama.cpp server) or Service;
        /// Automatic is only set by the user's choice.
        /// </summary>
        public static TextSetupDraft From(MachineAiConfiguration configuration)
        {
            var llama = configuration.LlamaCppSettings;
            var models = new List<TextAiModelAssignment>();
            // Roles are filled in Light, Standard, Performance order, and blank paths are skipped.
            // For example, a configuration with only DefaultModelPath set yields a single Standard
            // row.
            foreach (var (role, path) in new[] { ("Light", llama.LightModelPath), ("Standard", llama.DefaultModelPath), ("Performance", llama.PerformanceModelPath) })
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    models.Add(new TextAiModelAssignment(role, path));
                }
            }

            // Any provider other than ControlledLlamaCppServer gives a Service draft. Endpoint,
            // model, folder and runtime are all copied regardless of route, so switching routes
            // keeps the other route's values.
            return new(configuration.SelectedProvider == "ControlledLlamaCppServer" ? "Manual" : "Service", configuration.LocalHttpBaseUrl, configuration.LocalHttpModelName, llama.ModelFolder, llama.ExecutablePath, models);
        }
    }
}
