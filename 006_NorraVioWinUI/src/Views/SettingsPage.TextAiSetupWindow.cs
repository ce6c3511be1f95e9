using System.Threading;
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
    /// every earlier step edits the draft alone.
    /// </summary>
    private async Task ShowTextAiSetupWindowAsync()
    {
        var windowGuard = new WindowLifetimeGuard("Text AI setup");
        bool closed = false;
        var lifetime = new CancellationTokenSource();
        var window = new Window { Title = "Set up Text AI" };
        // Closing marks the guard closed before cancelling, so async continuations that resume
        // afterwards see IsOpen false and stop touching the window's controls.
        window.Closed += (_, _) =>
        {
            windowGuard.MarkClosed();
            windowGuard.Allow("SetupWindow.Closed");
            closed = true;
            lifetime.Cancel();
            _settingsWindows.Remove(window);
            TextSetupWindows.Clear(window);
        };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        bool busy = false;
        var heading = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 12 };
        var scroll = new ScrollViewer { Content = new StackPanel { Spacing = 12, Children = { heading, body, status } }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
        var progress = new ProgressBar { IsIndeterminate = true, Margin = new Thickness(24, 0, 24, 12), Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(progress, "Working");
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 24, 20), Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Linked to lifetime, so closing the window also cancels the current operation. Cancel can
        // cancel it separately while the window stays open.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var draft = TextSetupDraft.From(App.MainWindow.Settings);
        TextAiSetupService? service = null;
        // Works on a clone, so the folder scan can set ModelFolder without changing the live llama
        // settings.
        var settings = MachineAiConfiguration.CloneLlamaSettings(LlamaSettings());
        int step = 0;
        Button Action(string title, Action action)
        {
            var button = new Button { Content = title };
            button.Click += (_, _) => { if (windowGuard.Allow("SetupWindow.Action")) action(); };
            return button;
        }
        TextBox Field(string title, string value, Action<string> change)
        {
            var field = new TextBox { Header = title, Text = value };
            field.TextChanged += (_, _) => { change(field.Text); status.Text = "Candidate changed. Verify & Use checks and saves this selection."; };
            return field;
        }
        void SetBusy(bool value)
        {
            // Ignored once the window is closed, since its controls may no longer be usable.
            if (!windowGuard.IsOpen)
            {
                return;
            }

            busy = value;
            scroll.IsEnabled = !value;
            progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in footer.Children.OfType<Button>())
            {
                item.IsEnabled = !value;
            }

            // Cancel is always the last footer button (see Render). It is re-enabled here so that
            // while busy it can cancel the operation instead of staying disabled with the rest.
            footer.Children.Last().SetValue(Button.IsEnabledProperty, true);
        }
        async Task VerifyAsync()
        {
            SetBusy(true); status.Text = "Preparing Text AI: verifying local files so installed capabilities can be detected.";
            // alreadyReady is true only when a LargeLanguageModel pipeline record is already in
            // the Ready state.
            var configuration = draft.ToConfiguration(); var alreadyReady = App.MainWindow.Settings.AiPipelines.TryGetValue(AiPipelineKind.LargeLanguageModel, out var records) && records.Any(record => record.State == AiPipelineState.Ready);
            // The flag passed here is true only for the Manual route when no Text AI pipeline is
            // ready yet. A service found by "Check connection" is reused; otherwise Default is
            // used.
            var result = await TextAiSetupService.VerifyAsync(service ?? TextAiSetupService.Default, configuration, draft.Route == "Manual" && !alreadyReady, lifetime.Token, operation.Token);
            // The window may have closed during the await; from here on each await is followed by
            // this check.
            if (!windowGuard.IsOpen) return;
            SetBusy(false);
            if (!result.Succeeded)
            {
                // On failure nothing is adopted or saved, which is why the message says the
                // previous route is unchanged. The error text is passed through FirstUseful with a
                // 420 limit.
                status.Text = "Text AI was not enabled. Your previous working AI route was left unchanged.\n_" + AiSetupText.FirstUseful(result.Error ?? "Verification failed.", 420) + "_";
                await AiSetupText.FirstUseful(result.Error ?? "Verification failed.", 420).SimpleDialogAsync("Text AI setup", this.XamlRoot);
                return;
            }

            // Order matters: adopt the verified settings and record readiness before saving, so
            // the saved file holds both.
            TextAiSetupService.AdoptVerifiedSettings(App.MainWindow.Settings, result.Settings ?? throw new InvalidOperationException("The verified AI profile was not available."));
            TextAiSetupService.RecordReady(App.MainWindow.Settings, result);
            if (!windowGuard.IsOpen) return;
            await App.MainWindow.SaveSettingsAsync(); App.MainWindow.UpdateAiRuntimeIndicator();
            // extra adds a "+ N more model(s)" line only when AdditionalModelCount is above zero.
            var preview = result.Service.ModelPreview.ToList(); var extra = result.Service.AdditionalModelCount > 0 ? $"\n+ {result.Service.AdditionalModelCount} more model(s)" : "";
            // The preview is informational only; the model ID in the draft is what gets used.
            // Context size is shown with thousands separators, for example 32768 becomes "32,768
            // tokens".
            var models = preview.Count > 0 ? $"\n\nProvider models (display only; NorraVio uses the model ID shown above):\n" + string.Join("\n", preview.Select(item => $"• {item.DisplayName}" + (item.ContextWindowTokens is null ? "" : $" · {item.ContextWindowTokens:N0} tokens") + (item.IsReasoningModel == true ? " · reasoning" : "") + (item.SupportsStructuredOutputs == true ? " · structured" : ""))) + extra : "";
            var coverage = result.Service.CapabilityCoverage is null ? "" : $"\nCoverage: {result.Service.CapabilityCoverage.Text}";
            status.Text = "Text AI is ready. Other AI roles were not changed. Manage or remove it in Settings → AI Runtime.";
            var completion = $"{result.Service.HealthMessage}{coverage}{models}\n\nUse these settings?";
            if (!windowGuard.IsOpen)
            {
                return;
            }

            var useNow = await new ContentDialog
            {
                Title = "Text AI verified",
                Content = completion,
                PrimaryButtonText = "Use Text AI now",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            }.ShowAsync() == ContentDialogResult.Primary;
            if (!windowGuard.IsOpen)
            {
                return;
            }

            // The window is closed and control is yielded before routing is applied, so routing
            // starts after the close handler has run. It is not awaited.
            window.Close(); await Task.Yield(); if (useNow) _ = ApplyVerifiedTextAiRoutingAsync(result);
        }
        async Task ChooseFileAsync(TextBox field, string extension)
        {
            // File picking is refused while busy or after close. The close check is repeated after
            // the picker returns, because the window can close while the picker is open.
            if (busy || !windowGuard.IsOpen)
            {
                return;
            }

            try
            {
                var path = await PickFileForWindowAsync(window, new[] { extension });
                if (path != null && !closed)
                {
                    field.Text = path;
                }
            }
            catch (Exception exception)
            {
                if (windowGuard.IsOpen)
                {
                    status.Text = "Could not select a file: " + exception.Message;
                }
            }
        }
        void Render()
        {
            if (!windowGuard.Allow("SetupWindow.Render"))
            {
                return;
            }

            // Render rebuilds the body and footer from scratch each time, so every handler below
            // is recreated and reads the current draft and step.
            body.Children.Clear(); footer.Children.Clear(); heading.Text = step == 0 ? "1. Choose your Text AI setup" : step == 1 ? "2. Connection or local models" : "3. Review and verify";
            if (step == 0)
            {
                body.Children.Add(new TextBlock { Text = "Choose one of these three ways. Advanced settings remain available at every step.", TextWrapping = TextWrapping.Wrap });
                foreach (var item in new[]
                {
                    ("Automatic", "Automatic installation — recommended", "Download models and a compatible runtime from the repository, verify files, then activate Text AI."),
                    ("Service", "LM Studio, Ollama or another LLM service", "Connect to an OpenAI-compatible API. Your service manages its models."),
                    ("Manual", "Manual files — NorraVio local", "Select llama-server.exe and GGUF models. NorraVio starts the runtime when you use Text AI.")
                })
                {
                    // Only the choice is stored on the draft. Nothing changes until Next or the
                    // installation manager is used.
                    var radio = new RadioButton { IsChecked = draft.Route == item.Item1, Content = new StackPanel { MaxWidth = 740, Spacing = 4, Children = { new TextBlock { Text = item.Item2, TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = item.Item3, TextWrapping = TextWrapping.Wrap, FontSize = 13 } } } };
                    radio.Checked += (_, _) => draft.Route = item.Item1;
                    body.Children.Add(radio);
                }
            }
            else if (step == 1 && draft.Route == "Service")
            {
                var endpoint = Field("API address", draft.Endpoint, text => draft.Endpoint = text); var model = Field("Model ID", draft.Model, text => draft.Model = text); var available = new ComboBox { Header = "Available models", HorizontalAlignment = HorizontalAlignment.Stretch };
                // The LM Studio preset sets the endpoint and prepares its panel. The Ollama preset
                // also clears the model ID, so the next refresh can fill in a model the server
                // reports.
                body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Action("LM Studio", () => { endpoint.Text = "http://127.0.0.1:1234/v1"; PrepareLmStudioSettingsPanel(); }), Action("Ollama", () => { endpoint.Text = "http://localhost:11434/v1"; model.Text = ""; }) } });
                body.Children.Add(endpoint);
                body.Children.Add(new TextBlock { Text = "Start your service first. Enter its OpenAI-compatible API base address (usually ending in /v1). This connection supports services that do not require an API key.", TextWrapping = TextWrapping.Wrap });
                body.Children.Add(model);
                available.SelectionChanged += (_, _) => { if (available.SelectedItem is string id) model.Text = id; };
                body.Children.Add(available);
                var refresh = new Button { Content = "Check connection / Refresh models" };
                refresh.Click += async (_, _) =>
                {
                    if (busy || !windowGuard.IsOpen)
                    {
                        return;
                    }

                    SetBusy(true); status.Text = "Checking LM Studio: both the server connection and your selected provider model are required.";
                    var configuration = draft.ToConfiguration();
                    var checkedService = await TextAiSetupService.InspectServiceAsync(TextAiSetupService.Default, configuration, lifetime.Token, operation.Token);
                    if (!windowGuard.IsOpen)
                    {
                        return;
                    }

                    SetBusy(false);
                    // A failed check returns null and keeps any service from an earlier successful
                    // check.
                    if (checkedService is not null) service = checkedService;
                    status.Text = TextAiSetupService.EndpointStatus(checkedService, configuration) + " No AI setting is saved until Verify & Use succeeds.";
                    // The model list is filled only when no model ID has been typed, so a user's
                    // entry is never overwritten. "(server default)" and blank IDs are skipped,
                    // and the first remaining ID becomes the model.
                    if (checkedService is not null && string.IsNullOrWhiteSpace(model.Text))
                    {
                        var loaded = checkedService.ModelPreview.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id) && id != "(server default)").ToList();
                        if (!windowGuard.IsOpen)
                        {
                            return;
                        }

                        available.ItemsSource = loaded;
                        if (loaded.Count > 0) model.Text = loaded[0];
                    }
                };
                body.Children.Add(refresh);
            }
            else if (step == 1)
            {
                var folder = Field("Model collection folder", draft.Folder, text => draft.Folder = text);
                body.Children.Add(folder);
                var recommended = new Button { Content = "Use recommended models from this folder" };
                // The scan does not run through SetBusy, so its errors are shown in the status
                // line here.
                recommended.Click += (_, _) =>
                {
                    try
                    {
                        var configuration = MachineAiConfiguration.CloneLlamaSettings(settings);
                        configuration.ModelFolder = draft.Folder;
                        var runtime = StandardAiAssetCatalog.FindBestExistingPath(configuration, StandardAiAssetId.LlamaServerRuntime);
                        // The runtime path and the model list are replaced only when something is
                        // found, so an empty folder keeps the user's earlier choices.
                        if (!string.IsNullOrWhiteSpace(runtime))
                        {
                            draft.Runtime = runtime;
                        }

                        var detected = new List<TextAiModelAssignment>();
                        // Roles are probed in the order Light, Standard, Performance, and each
                        // role gets at most one detected file.
                        foreach (var (role, asset) in new[] { ("Light", StandardAiAssetId.TextModelLight), ("Standard", StandardAiAssetId.TextModelDefault), ("Performance", StandardAiAssetId.TextModelPerformance) })
                        {
                            var found = StandardAiAssetCatalog.FindBestExistingPath(configuration, asset);
                            if (!string.IsNullOrWhiteSpace(found))
                            {
                                detected.Add(new TextAiModelAssignment(role, found));
                            }
                        }

                        if (detected.Count > 0)
                        {
                            draft.Models = detected;
                        }

                        // Re-rendered before the status is set, because Render does not write the
                        // status text.
                        Render();
                        status.Text = detected.Count > 0 ? "Review the detected files and roles below." : "No recommended models found. Select your GGUF files below or use Automatic installation.";
                    }
                    catch (Exception exception)
                    {
                        status.Text = "Could not scan folder: " + exception.Message;
                    }
                };
                body.Children.Add(recommended);
                var runtimeField = Field("Runtime — llama-server.exe", draft.Runtime, text => draft.Runtime = text);
                body.Children.Add(runtimeField);
                var browseRuntime = new Button { Content = "Browse runtime…" };
                browseRuntime.Click += async (_, _) => await ChooseFileAsync(runtimeField, ".exe");
                body.Children.Add(browseRuntime);
                foreach (var item in draft.Models.ToArray())
                {
                    // index is taken at render time. Remove calls Render right after RemoveAt, so
                    // handlers never keep an index that has shifted.
                    var index = draft.Models.IndexOf(item); var combo = new ComboBox { Header = "Model role", ItemsSource = new[] { "Light", "Standard", "Performance" }, SelectedItem = item.Role }; combo.SelectionChanged += (_, _) => draft.Models[index].Role = combo.SelectedItem?.ToString() ?? draft.Models[index].Role; body.Children.Add(combo);
                    var path = Field("GGUF model", item.Path, text => draft.Models[index].Path = text); body.Children.Add(path);
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    var browse = new Button { Content = "Browse model…" };
                    browse.Click += async (_, _) => await ChooseFileAsync(path, ".gguf");
                    row.Children.Add(browse); row.Children.Add(Action("Remove", () => { draft.Models.RemoveAt(index); Render(); })); body.Children.Add(row);
                }
                // Picks the first unused role in the order Standard, Light, Performance. The
                // button is disabled once three models exist, so First always finds a free role
                // when clicked.
                var add = Action("+ Add model", () => { draft.Models.Add(new TextAiModelAssignment(new[] { "Standard", "Light", "Performance" }.First(x => draft.Models.All(m => m.Role != x)), "")); Render(); }); add.IsEnabled = draft.Models.Count < 3; body.Children.Add(add);
                body.Children.Add(new TextBlock { Text = "Assign one Standard model. Light and Performance are optional; each role has one model.", TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                // Any route other than "Service" is summarised as the local runtime.
                body.Children.Add(new TextBlock { Text = draft.Route == "Service" ? "Service: " + draft.Endpoint + "\nModel: " + draft.Model : "NorraVio local\nRuntime: " + draft.Runtime, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                if (draft.Route != "Service")
                {
                    foreach (var item in draft.Models)
                    {
                        body.Children.Add(new TextBlock { Text = item.Role + " model:\n" + item.Path, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                    }
                }

                // Edit goes back to step 1 without clearing the draft.
                body.Children.Add(Action("Edit…", () => { step = 1; Render(); }));
                body.Children.Add(new TextBlock { Text = "Verify & Use checks this selection and saves it only on success. Quick verification does not load a large model. A full model startup test is available in Advanced settings.", TextWrapping = TextWrapping.Wrap });
            }
            if (step > 0)
            {
                // Back only changes the step; draft values stay as entered.
                footer.Children.Add(Action("Back", () => { step--; Render(); }));
            }

            var advanced = new Button { Content = "Advanced…" };
            // Copies the current draft into the view model first, so the advanced panel opens on
            // the unsaved draft values. Local model paths are looked up by role, and missing roles
            // become empty.
            advanced.Click += (_, _) => { if (draft.Route == "Service") { ViewModel.AiBaseUrl = draft.Endpoint; ViewModel.AiModelName = draft.Model; ShowSettingsWindow("LLM service — Advanced", CreateLmStudioSettingsPanel()); } else { ViewModel.ManualTextRuntimePath = draft.Runtime; ViewModel.ManualTextModelPath = draft.Models.FirstOrDefault(x => x.Role == "Standard")?.Path ?? ""; ViewModel.LlamaCppLightModelPath = draft.Models.FirstOrDefault(x => x.Role == "Light")?.Path ?? ""; ViewModel.LlamaCppPerformanceModelPath = draft.Models.FirstOrDefault(x => x.Role == "Performance")?.Path ?? ""; ShowSettingsWindow("NorraVio local — Advanced", CreateLlamaLanguageSettingsPanel()); } };
            footer.Children.Add(advanced);
            if (step < 2)
            {
                // In the Automatic route this button hands off to the installation manager instead
                // of advancing a step.
                var next = Action(draft.Route == "Automatic" ? "Open Automatic Installation Manager" : "Next", () =>
                {
                    if (draft.Route == "Automatic")
                    {
                        AiInstallationManagerWindowHost.Show(AiPipelineKind.LargeLanguageModel, ViewModel.ReloadTextAiConfigurationAsync, () =>
                        {
                            // If the setup window was closed while installing, a new one is opened
                            // instead of reusing this closed one.
                            if (closed || !windowGuard.IsOpen)
                            {
                                ShowTextAiSetupWindow(false);
                                return;
                            }

                            // After installation the draft switches to Manual at step 0, so the
                            // user can review the installed files.
                            draft.Route = "Manual";
                            step = 0;
                            Render();
                            if (windowGuard.Allow("SetupWindow.Activate"))
                            {
                                window.Activate();
                            }
                        });
                        return;
                    }

                    step++;
                    Render();
                });
                next.Tag = "continue";
                footer.Children.Add(next);
            }
            else
            {
                var verify = new Button { Content = "Verify & Use" };
                verify.Click += async (_, _) =>
                {
                    await VerifyAsync();
                };
                footer.Children.Add(verify);
            }

            // Added last on purpose, because SetBusy re-enables the last footer child. While busy
            // this cancels the operation; otherwise it closes the window.
            footer.Children.Add(Action("Cancel", () => { if (busy) operation?.Cancel(); else window.Close(); }));
        }
        // Layout rows: the scrolling content fills the window, with the progress bar and footer
        // below it at their natural height.
        var mainGrid = new Grid(); mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(scroll, 0); Grid.SetRow(progress, 1); Grid.SetRow(footer, 2); mainGrid.Children.Add(scroll); mainGrid.Children.Add(progress); mainGrid.Children.Add(footer);
        window.Content = mainGrid; TextSetupWindows.ConfigureSystemBackdrop(window, true); ConfigureSecondaryWindow(window); TryConfigureCaptionButtons(window); TrackSettingsWindow(window);
        // Rendered before the window is sized and shown, so the first layout already has its
        // content.
        Render(); ApplyWindowSize("Text AI setup", window); ShowFunctionalWindow(window);
    }

    /// <summary>
    /// Mutable, unsaved copy of the Text AI choices that the wizard edits. It is created from
    /// AppSettings and turned into a configuration only for checks and verification.
    /// </summary>
    private sealed class TextSetupDraft(string route, string endpoint, string model, string folder, string runtime, List<TextAiModelAssignment> models)
    {
        public string Route { get; set; } = route; public string Endpoint { get; set; } = endpoint; public string Model { get; set; } = model; public string Folder { get; set; } = folder; public string Runtime { get; set; } = runtime; public List<TextAiModelAssignment> Models { get; set; } = models;
        /// <summary>
        /// The draft only ever starts on Manual ("Local LLM") or Service; Automatic is only set by
        /// the user's choice.
        /// </summary>
        public static TextSetupDraft From(AppSettings settings) => new(settings.LlmUsageLocation == "Local LLM" ? "Manual" : "Service", settings.AiBaseUrl, settings.AiModelName, settings.TextModelFolder, settings.TextRuntimePath.Value, settings.TextModelAssignments.Select(x => new TextAiModelAssignment(x.Role, x.Path.Value)).ToList());
        /// <summary>
        /// Manual and "Unknown" map to their own routes; every other value, Automatic included,
        /// maps to Service. The profile is always CpuCompatible.
        /// </summary>
        public TextAiSetupConfiguration ToConfiguration() => new(Route == "Manual" ? AiRuntimeRoute.Manual : Route == "Unknown" ? AiRuntimeRoute.Unknown : AiRuntimeRoute.Service, Endpoint, Model, Folder, Runtime, Models, TextRuntimeProfile.CpuCompatible);
    }
}
