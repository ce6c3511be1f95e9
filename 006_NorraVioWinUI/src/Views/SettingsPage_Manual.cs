/*
 * Builds the settings page's setup dialogs in code: a failure prompt that reports which recovery
 * path the user picked, an install dialog that starts an asset install as soon as it opens, and a
 * guided-setup view that replaces the owner window's content with buttons wired to view-model
 * calls. Both ContentDialogs keep their outcome in a local that their event handlers capture, and
 * return it once the awaited ShowAsync completes. The guided view waits for the view model to
 * initialize before it reads the recommendation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{

    /// <summary>
    /// Returns Cancel unless one of the three buttons is clicked. Closing with the Cancel button or
    /// Escape leaves the default in place.
    /// </summary>
    private async Task<AudioVerificationFailureAction> ShowInstalledAudioFailureDialogAsync(string headline, string detail)
    {
        var action = AudioVerificationFailureAction.Cancel;
        var automaticRepairButton = new Button { Content = "Automatic repair" };
        var askAiButton = new Button { Content = "Ask AI" };
        var manualSetupButton = new Button { Content = "Manual setup" };
        var failureDialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Installed audio module needs attention",
            CloseButtonText = "Cancel",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = headline, TextWrapping = TextWrapping.WrapWholeWords },
                    new TextBlock { Text = detail, TextWrapping = TextWrapping.WrapWholeWords },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { automaticRepairButton, askAiButton, manualSetupButton }
                    }
                }
            }
        };
        // Each handler stores its choice before calling Hide, because Hide ends the awaited
        // ShowAsync and the value is read right after that.
        automaticRepairButton.Click += (_, _) =>
        {
            action = AudioVerificationFailureAction.AutomaticRepair;
            failureDialog.Hide();
        };
        askAiButton.Click += (_, _) =>
        {
            action = AudioVerificationFailureAction.AskAi;
            failureDialog.Hide();
        };
        manualSetupButton.Click += (_, _) =>
        {
            action = AudioVerificationFailureAction.ManualSetup;
            failureDialog.Hide();
        };
        await failureDialog.ShowAsync();
        return action;
    }

    /// <summary>
    /// Returns true only when the install reports success. A failed install, or a dialog closed
    /// before a result arrives, gives false.
    /// </summary>
    private async Task<bool> InstallRecommendedAssetAsync(StandardAiAssetId assetId, string title, bool replaceExisting = true)
    {
        var cancellation = new System.Threading.CancellationTokenSource();
        var progressBar = new ProgressBar { IsIndeterminate = true, Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { Text = "Starting...", TextWrapping = TextWrapping.WrapWholeWords };
        StandardAssetInstallResult? installResult = null;
        var acceptingProgress = false;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = BlankToDefault(title, "Installing eldeNor asset"),
            PrimaryButtonText = "Install",
            SecondaryButtonText = "Close",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 10, Children = { progressBar, status } }
        };
        // Once a result exists, this handler neither vetoes nor cancels, so the later Hide and any
        // Close button press go through.
        dialog.Closing += (_, args) =>
        {
            // The install already runs from Opened, so Install keeps the dialog open while it runs.
            if (installResult is null && args.Result == ContentDialogResult.Primary)
            {
                args.Cancel = true;
                return;
            }
            // Close or Cancel before a result cancels the token given to the install, so the
            // awaited call below can end early.
            if (installResult is null) cancellation.Cancel();
        };
        // The install starts when the dialog is shown, not when Install is pressed, which is why
        // Closing vetoes the primary button until a result exists.
        dialog.Opened += async (_, _) =>
        {
            var progress = new Progress<StandardAssetInstallProgress>(update =>
            {
                if (!acceptingProgress) return;
                status.Text = BlankToDefault(update.Message, update.Phase);
                if (update.Percent is { } percent)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = percent;
                }
                else progressBar.IsIndeterminate = true;
            });
            // Assigning the result here changes how the Closing handler behaves for every later
            // close.
            installResult = await ViewModel.InstallStandardAssetAsync(assetId, replaceExisting, progress, cancellation.Token);
            acceptingProgress = false;
            // Success shows "Installed."; a "ChecksumMismatch" failure category gets a fixed
            // checksum message; any other failure shows the error message passed through
            // BlankToDefault, with "Install failed." as the fallback.
            status.Text = installResult.Success ? "Installed." :
                installResult.FailureCategory == "ChecksumMismatch" ? "Download failed. Incorrect checksum." :
                BlankToDefault(installResult.ErrorMessage, "Install failed.");
            if (installResult.Success)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
                // On success the dialog closes by itself, and Closing lets it through because the
                // result is no longer null.
                dialog.Hide();
            }
            else
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = 0;
                // On failure the dialog stays open so the message can be read, and the Cancel
                // button is relabelled since nothing is left to cancel.
                dialog.CloseButtonText = "Close";
            }
        };
        _ = await dialog.ShowAsync();
        // A null result means the dialog closed before the install returned, and that counts as
        // false.
        return installResult?.Success == true;
    }

    /// <summary>
    /// The recommendation is read once, after initialization, and every button handler captures
    /// that snapshot. The owner is the window that holds this XamlRoot, or the main window if there
    /// is none. If there is still no owner or no XamlRoot, a message dialog is shown and no view is
    /// built.
    /// </summary>
    internal async Task OpenGuidedSetupAsync()
    {
        await ViewModel.EnsureInitializedAsync(CancellationToken.None);
        var recommendation = ViewModel.EldeNorAutoConfigurationResult;
        var owner = App.TryGetWindow(XamlRoot, out var window) ? window : App.MainWindow;
        if (owner is null || Content?.XamlRoot is null)
        {
            await ShowAuthoritativeDialogAsync("Guided setup", "Open SoldeRen Assistant after startup completes, then open Guided Setup again.", "SoldeRen Assistant is not ready", "The main window or XamlRoot is not available yet. Guided Setup was not opened.");
            return;
        }

        var continueButton = new Button { Content = "Continue" };
        continueButton.Click += async (_, _) =>
        {
            // recommendation is read after EnsureInitializedAsync and may be null, as the
            // reason text below also allows.
            if (recommendation is null)
            {
                ViewModel.SetStatus("No recommendation has been calculated yet.");
                return;
            }
            // An incomplete recommendation is not applied. The status text points Audio modules to
            // Installation Manager and any other module to file selection or Advanced Settings.
            if (!recommendation!.IsComplete)
            {
                ViewModel.SetStatus(recommendation.Module == EldeNorModuleKind.Audio
                    ? "Audio/Speech setup is incomplete. Open Installation Manager to install or select the missing files."
                    : "Recommended setup is incomplete. Select the missing files or open Advanced Settings.");
                return;
            }
            await ViewModel.ApplyEldeNorRecommendationAsync(recommendation);
            // For Text, a manual role and path stored for this window are applied on top of the
            // recommendation only when both are present. The draft is persisted, then the text
            // pipeline is verified and the window is rebuilt and left open. Any other module
            // closes the owner window after the recommendation is applied.
            if (recommendation.Module == EldeNorModuleKind.Text)
            {
                if (_manualTextModelRoles.TryGetValue(owner, out var role) && _manualTextModelPaths.TryGetValue(owner, out var path))
                {
                    ViewModel.SetTextModelRolePath(role, path);
                    await ViewModel.PersistMachineAiDraftAsync();
                }
                await ViewModel.VerifyTextPipelineAsync();
                owner.Content = RebuildLlmSetupWindowContent(owner);
                return;
            }
            owner.Close();
        };

        var advancedButton = new Button { Content = "Advanced Settings" };
        advancedButton.Click += async (_, _) => await OpenAdvancedSettingsFromAssistantAsync("Advanced Settings", () => Task.CompletedTask);

        var audioButton = new Button { Content = "Install or select Audio/Speech files" };
        audioButton.Click += async (_, _) =>
        {
            // The window switches to the audio setup content only after Installation Manager
            // returns.
            await ShowInstallationManagerAsync(AiModuleKind.AudioSpeech);
            owner.Content = BuildAudioSetupWindowContent(owner);
        };

        var backButton = new Button { Content = "Back" };
        backButton.Click += (_, _) =>
        {
            // Back resets this window to step 1 of LlmSetupSteps.Count before the content is
            // rebuilt.
            SetSetupStep(owner, 1, LlmSetupSteps.Count);
            owner.Content = RebuildLlmSetupWindowContent(owner);
        };

        var manualButton = new Button { Content = "Manual setup" };
        manualButton.Click += (_, _) =>
        {
            // The mode is stored per owner window before the rebuild that follows.
            _setupSourceModes[owner] = "manual";
            owner.Content = RebuildSetupContentForOwner(owner);
        };

        var managerButton = new Button { Content = "Open Installation Manager" };
        managerButton.Click += async (_, _) =>
        {
            if (recommendation is null)
            {
                ViewModel.SetStatus("No recommendation has been calculated yet.");
                return;
            }
            // ToModuleKind converts the recommendation's module kind into the kind that
            // Installation Manager expects.
            await ShowInstallationManagerAsync(ToModuleKind(recommendation.Module));
        };

        var testAudioButton = new Button { Content = "Test audio runtime" };
        testAudioButton.Click += async (_, _) => await ViewModel.TestAudioRuntimeAsync();

        var main = new StackPanel { Spacing = 10, Padding = new Thickness(18) };
        main.Children.Add(new TextBlock { Text = "Guided setup", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] });
        // With no recommendation, the same fallback text that the Continue and manager handlers
        // report is shown.
        main.Children.Add(new TextBlock { Text = recommendation?.Summary ?? "No recommendation has been calculated yet.", TextWrapping = TextWrapping.WrapWholeWords });
        main.Children.Add(continueButton);
        main.Children.Add(advancedButton);
        main.Children.Add(audioButton);
        main.Children.Add(managerButton);
        main.Children.Add(testAudioButton);
        main.Children.Add(manualButton);
        main.Children.Add(backButton);
        // The owner's entire content is replaced, and the buttons appear top to bottom in the
        // order they were added.
        owner.Content = WrapSetupWindowContent(main, owner);
    }
}
