/*
 * Event handlers for the settings page and its nested text AI setup window. The window edits a
 * draft that is either a service endpoint plus model or a local runtime plus GGUF model entries.
 * It lists endpoint models and verifies the draft. Its long operations share one pattern: a token
 * source linked to the window lifetime is stored in operation, SetBusy brackets the work, and the
 * closed flag is checked after awaits before touching controls. The page handlers open a backup
 * folder, add Whisper models, assign detected models to profiles, check for updates and confirm a
 * database move.
 */
using System.Diagnostics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Ai.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    private sealed partial class TextAiSetupWindow
    {
        /// <summary>
        /// Verifies the draft along one of two paths, chosen by draft.Route: "Service" checks the
        /// endpoint and model, and any other route checks the local runtime and model files. If
        /// verification succeeds, the configuration is reloaded and the footer switches to a
        /// finished state.
        /// </summary>
        async Task VerifyAndUseAsync()
        {
            // Ignores reentry while another operation runs, and ignores calls once the window
            // guard reports the window closed.
            if (busy || !windowGuard.IsOpen) return;
            using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The source is exposed through operation only while this call runs; finally resets it
            // to null before the using statement disposes it.
            operation = cancel;
            SetBusy(true);
            status.Text = draft.Route == "Service" ? "Checking connection and selected model (up to 15 seconds)…" : "Checking runtime and GGUF files. This quick check does not load the model…";
            try
            {
                // The local mode stays BuiltIn only if the current runtime is built-in and the
                // draft path still equals settings.ExecutablePath. For example, choosing a
                // different exe yields Custom. Progress messages are dropped after the window
                // closes or the token is cancelled.
                TextAiSetupResult result = draft.Route == "Service" ? await service.VerifyAndUseEndpointAsync(draft.Endpoint, draft.Model, cancel.Token) : await service.VerifyAndUseLocalAsync(draft.Runtime, draft.Models.ToArray(), current.Runtime.Mode == MachineAiRuntimeMode.BuiltIn && draft.Runtime == settings.ExecutablePath ? MachineAiRuntimeMode.BuiltIn : MachineAiRuntimeMode.Custom, new Progress<string>(message => { if (!closed && !cancel.IsCancellationRequested) status.Text = message; }), cancel.Token);
                // The window may have closed during the await, so no controls are updated after
                // that.
                if (closed) return;
                status.Text = result.Message;
                if (result.Success)
                {
                    await page.ViewModel.ReloadTextAiConfigurationAsync(result.Message);
                    // Reloading awaits too, so the window is checked again before the footer is
                    // rebuilt.
                    if (!windowGuard.IsOpen) return;
                    // Edit goes back to step 1 and re-renders; the verify controls are gone from
                    // the footer.
                    footer.Children.Clear(); footer.Children.Add(ActionButton("Edit…", () => { step = 1; RenderDialog(); })); footer.Children.Add(ActionButton("Close", window.Close));
                }
            }
            catch (Exception ex) { if (!closed) status.Text = "Verification failed: " + ex.Message; }
            finally { operation = null; if (!closed) SetBusy(false); }
        }
        void UpdateTextAiPageOptions(string key)
        {
            draft.Route = key;
            // Only footer buttons tagged "continue" are relabeled. Automatic leads to the
            // installation manager instead of the next step.
            foreach (Button button in footer.Children.OfType<Button>().Where(x => x.Tag as string == "continue")) button.Content = key == "Automatic" ? "Open Automatic Installation Manager" : "Next";
        }
        void UseLmStudioEndpoint(TextBox endpoint) => endpoint.Text = "http://localhost:1234/v1";
        void UseOllamaEndpoint(TextBox endpoint) => endpoint.Text = "http://localhost:11434/v1";
        void SelectEndpointModel(ComboBox available, TextBox model)
        {
            // Does nothing when no string item is selected, keeping any typed model name.
            if (available.SelectedItem is string selected) model.Text = selected;
        }
        /// <summary>
        /// Exceptions from the lookup are caught here, because this async void handler has no
        /// caller to observe them.
        /// </summary>
        async void BrowseTextAiEndpoint(ComboBox available)
        {
            SetBusy(true);
            using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            operation = cancel; status.Text = "Checking the service…";
            try
            {
                IReadOnlyList<string> models = await service.GetEndpointModelsAsync(draft.Endpoint, cancel.Token);
                available.ItemsSource = models;
                status.Text = models.Count == 0 ? "Connected, but no models are available. Add a model in your service." : "Connected. Select a model, then continue to Verify & Use.";
                // A single available model is selected automatically. An empty list leaves nothing
                // selected.
                if (models.Count == 1) available.SelectedIndex = 0;
            }
            catch (Exception ex) { if (!closed) status.Text = "Connection check failed: " + ex.Message; }
            finally { operation = null; if (!closed) SetBusy(false); }
        }
        async void BrowseTextAiRuntime(TextBox runtimeField)
        {
            await PickFile(runtimeField, ".exe");
        }
        void SetTextAiModelRole(int index, ComboBox role)
        {
            // Model entries are records, so the list slot is replaced with a modified copy. An
            // empty selection falls back to "Standard".
            draft.Models[index] = draft.Models[index] with { Role = role.SelectedItem?.ToString() ?? "Standard" };
        }
        void SetTextAiModelPath(int index, string value)
        {
            draft.Models[index] = draft.Models[index] with { Path = value };
        }
        async void BrowseTextAiModel(TextBox path)
        {
            await PickFile(path, ".gguf");
        }
        void RemoveTextAiModel(int index)
        {
            draft.Models.RemoveAt(index);
            // Re-renders so the rows match the shortened list.
            RenderDialog();
        }
    }

    void OpenBackupFolder(ListView list)
    {
        // Acts only when the selected row is a ListViewItem whose Tag holds a backup descriptor;
        // otherwise it returns silently.
        if (list.SelectedItem is not ListViewItem { Tag: TeachingDatabaseBackupDescriptor backup }) return;
        try
        {
            // UseShellExecute lets the shell open the directory path instead of treating it as an
            // executable.
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(backup.BackupPath)) { UseShellExecute = true });
        }
        catch
        {
            ViewModel.SetStatus("The backup folder could not be opened.");
        }
    }

    async void ChooseWhisperModel()
    {
        string? path = await PickFileAsync(new[] { ".gguf", ".bin" });
        if (path is null) return;
        ContentDialogResult addResult = await new ContentDialog
        {
            Title = "Add local Whisper model",
            Content = $"Copy this model into the managed folder?\n\n{ViewModel.WhisperModelFolderPath}\n\nChoose No to use the selected external path as a custom model.",
            PrimaryButtonText = "Copy",
            SecondaryButtonText = "Use external path",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        }.ShowAsync();
        // None means Cancel or a dismissal. Primary (Copy) passes true and Secondary (external
        // path) passes false.
        if (addResult == ContentDialogResult.None) return;
        await ViewModel.AddLocalWhisperModelAsync(path, addResult == ContentDialogResult.Primary);
    }

    async Task AssignTextAiModelProfileAsync(DetectedLlmModel model, string profile)
    {
        // Any profile other than Light or Performance reads and writes the default model path.
        string existing = profile switch
        {
            "Light" => ViewModel.LlamaCppLightModelPath,
            "Performance" => ViewModel.LlamaCppPerformanceModelPath,
            _ => ViewModel.LlamaCppDefaultModelPath
        };
        // Confirmation is needed only when a different model is already set, compared
        // case-insensitively. For example, the same path in other casing is reassigned without a
        // prompt.
        if (!string.IsNullOrWhiteSpace(existing) && !string.Equals(existing, model.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            ContentDialogResult replace = await new ContentDialog
            {
                Title = "Replace " + profile + " model?",
                Content = new TextBlock { Text = $"The {profile} profile already has a model configured:\n{Path.GetFileName(existing)}\n\nReplace it with:\n{model.FileName}?", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Replace",
                CloseButtonText = "Cancel",
                XamlRoot = XamlRoot,
            }.ShowAsync();
            if (replace != ContentDialogResult.Primary) return;
        }
        switch (profile)
        {
            case "Light": ViewModel.LlamaCppLightModelPath = model.FilePath; break;
            case "Performance": ViewModel.LlamaCppPerformanceModelPath = model.FilePath; break;
            default: ViewModel.LlamaCppDefaultModelPath = model.FilePath; break;
        }
        // Only the view model changes here; persisting waits for Save.
        ViewModel.SetStatus(model.FileName + " assigned to " + profile + ". Click Save to persist.");
        ViewModel.LogLlmSetupAssistantEvent("LlmSetupAssistantModelProfileAssigned", "Profile=" + profile + "; FileName=" + model.FileName);
    }

    async void CheckApplicationUpdate()
    {
        ApplicationUpdateStatusText.Text = "Checking application update provider...";
        try
        {
            // Checks the "Stable" channel with no cancellation token.
            ApplicationUpdateCheckResult result = await App.Services.GetRequiredService<IApplicationUpdateService>().CheckAsync("Stable", default);
            ApplicationUpdateStatusText.Text = result.SafeMessage ?? "Update check completed.";
            // The dialog appears only when an update is available and a provider link was
            // returned.
            if (result.UserActionUri is null || result.Projection.DownloadState != ApplicationUpdateState.UpdateAvailable) return;
            ContentDialogResult choice = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Application update available",
                Content = ApplicationUpdateStatusText.Text,
                PrimaryButtonText = "Open update provider",
                CloseButtonText = "Later",
            }.ShowAsync();
            if (choice != ContentDialogResult.Primary) return;
            await Launcher.LaunchUriAsync(result.UserActionUri);
        }
        catch
        {
            // Any failure during the check or launch ends here with a fixed message.
            ApplicationUpdateStatusText.Text = "Application updates could not be checked. Model and runtime setup was not changed.";
        }
    }

    async Task<bool> ConfirmDatabaseMoveAsync(string newLocation)
    {
        StackPanel content = new() { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = "NorraVio will safely copy and verify your database before switching to the new location.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "Current location", FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = ViewModel.DatabasePath, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "New location", FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = newLocation, TextWrapping = TextWrapping.Wrap });
        ContentDialogResult result = await new ContentDialog
        {
            Title = "Move teaching database?",
            Content = content,
            PrimaryButtonText = "Move Database",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        }.ShowAsync();
        // Only the Move Database button yields true. Cancel or dismissal yields false.
        return result == ContentDialogResult.Primary;
    }
}
