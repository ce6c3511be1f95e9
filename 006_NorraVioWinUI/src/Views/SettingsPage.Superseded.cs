/*
 * Drives the settings page's dialog flows: installing a recommended model asset with live
 * progress, applying a hardware recommendation, rebuilding the model library card panel, and
 * confirming vault imports, database moves and backup verification or restore. Each flow builds
 * its ContentDialog in code and attaches handlers that call ViewModel or service methods. Those
 * handlers often set local variables that are read after ShowAsync returns. The model library
 * refresh shares scan state through _backingFields. It reconciles the selected model path only
 * when the folder scan summary has changed since the last reconciliation. The picker helpers at
 * the end delegate to window-bound picker services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using LlmModuleKind = NorraVio.WinUI.Models.Ai.Runtime.AiModuleKind;
using RuntimeLlmModuleKind = NorraVio.WinUI.Services.Ai.Runtime.EldeNorModuleKind;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using WinRT.Interop;
using System.Runtime.InteropServices.WindowsRuntime;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Earlier copies of members the page keeps elsewhere (InstallRecommendedAssetAsync,
/// LlmSetupAssistantApplyHardwareRecommendation_Click, RefreshModelLibraryPanelAsync,
/// PromptStudentVaultImportAsync, ConfirmDatabaseMoveAsync, ManageBackups_Click with "Verify
/// selected" and "Validate/restore into another empty folder", OpenExistingPath, the text setup
/// draft, the file and folder pickers, an empty LogModelLibraryEvent); kept out of the build.
/// </summary>
public sealed partial class SettingsPage
{
    /// <summary>Performs the DownloadRecommendedModelAsync operation.</summary>
    /// <param name="assetId">The value for assetId.</param>
    /// <param name="replaceExisting">The value for replaceExisting.</param>
    private async Task DownloadRecommendedModelAsync(StandardAiAssetId assetId, bool replaceExisting)
    {
        // Disposed when the method returns. Both the Closing handler and RunDownloadAsync cancel
        // it, so the install stops whichever way the dialog closes.
        using var cancellation = new CancellationTokenSource();
        var status = new TextBlock { Text = "Starting...", TextWrapping = TextWrapping.Wrap };
        // Starts indeterminate on a 0–100 range. The first progress report replaces the range and
        // the mode.
        var progressBar = new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 100 };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(status);
        content.Children.Add(progressBar);
        ContentDialog? dialog = null;
        // Stays null if the install throws or is canceled, and the code after ShowAsync relies on
        // that to skip the success handling.
        StandardModelInstallationResult? installResult = null;
        // Gate for late progress reports: once false, callbacks still queued by the installer are
        // dropped instead of updating controls of a closing dialog.
        var acceptingProgress = true;
        dialog = new ContentDialog
        {
            Title = "Installing package",
            Content = content,
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        // Closing fires for the Cancel button and also for the Hide calls in RunDownloadAsync, so
        // every way out stops progress updates and cancels the token.
        dialog.Closing += (_, _) =>
        {
            acceptingProgress = false;
            cancellation.Cancel();
        };
        // Because the install starts on Opened, Hide is only called on a dialog that is already
        // showing. The task is discarded; its own catch block handles failures.
        dialog.Opened += (_, _) => _ = RunDownloadAsync();

        async Task RunDownloadAsync()
        {
            try
            {
                // Each report is queued onto the UI thread through DispatcherQueue before it
                // touches the TextBlock or ProgressBar.
                installResult = await ViewModel.SetupStandardModelAssetAsync(assetId, replaceExisting, cancellation.Token, new Progress<StandardModelInstallerProgress>(progress =>
                {
                    if (!acceptingProgress) return;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        status.Text = progress.Message;
                        progressBar.Minimum = progress.MinPercent;
                        progressBar.Maximum = progress.MaxPercent;
                        // A report with MinPercent 0, MaxPercent 100 and ProgressPercent 42 shows
                        // a determinate bar at 42. A null percent shows value 0 with the bar
                        // indeterminate.
                        progressBar.Value = progress.ProgressPercent ?? 0;
                        progressBar.IsIndeterminate = progress.ProgressPercent is null;
                        // The resume-check stage and the hash-verification stage both replace the
                        // installer's message with the same fixed verification text.
                        if (progress.Stage is "CheckingResume" or StandardModelInstallDownloadStages.VerifyingHashes)
                            status.Text = "Verifying hashes...";
                    });
                }));

                // On completion, progress updates stop before Hide, which lets ShowAsync below
                // return so the result can be inspected.
                acceptingProgress = false;
                cancellation.Cancel();
                dialog.Hide();
            }
            catch (Exception ex)
            {
                acceptingProgress = false;
                cancellation.Cancel();
                // A cancellation is recognised only by the exception type name containing
                // "Cancellation" (case-insensitive). Any other exception puts its message into the
                // status.
                ViewModel.SetStatus(ex.GetType().Name.Contains("Cancellation", StringComparison.OrdinalIgnoreCase) ? "Canceling installation..." : ex.Message);
                dialog.Hide();
            }
        }

        await dialog.ShowAsync();
        // Folder-inherited paths are applied before the local model rescan. A null result, or a
        // failure other than ChecksumMismatch, leaves the status as the catch block or installer
        // left it.
        if (installResult is not null && installResult.Success)
        {
            await ViewModel.ApplyStandardFolderInheritedPathsAsync();
            await ViewModel.RefreshLocalModelScanAsync(LocalModelScanReason.ReturnedFromInstallationManager);
            // The follow-up hint depends on the asset family: OCR assets, Whisper assets, or
            // anything else.
            ViewModel.SetStatus(assetId switch
            {
                StandardAiAssetId.OcrRecognition or StandardAiAssetId.OcrDetection => "Installed. Test with a teacher-context image before relying on OCR quality.",
                StandardAiAssetId.WhisperTinyQ5 or StandardAiAssetId.WhisperBaseQ5 => "Installed. Run Test audio runtime before processing teacher audio.",
                _ => "Installed. Use Text AI setup or Advanced Settings if needed."
            });
        }
        else if (installResult is not null && installResult.FailureCategory == "ChecksumMismatch")
        {
            ViewModel.SetStatus("Download failed. Incorrect checksum.");
        }
    }

    /// <summary>
    /// Applies the latest hardware check recommendation after a confirmation dialog. With no
    /// recommendation, or one that cannot be applied to the runtime settings, only a status message
    /// is set.
    /// </summary>
    private async void LlmSetupAssistantApplyHardwareRecommendation_ClickOLD(object sender, RoutedEventArgs e)
    {
        LocalHardwareRecommendation? applyRecommendation = ViewModel.LatestHardwareRecommendation;
        if (applyRecommendation is null || !applyRecommendation.CanApplyToLlamaCppSettings)
        {
            ViewModel.SetStatus("No applicable Hardware Check recommendation is available.");
            return;
        }

        ContentDialog applyDialog = new()
        {
            Title = "Apply hardware recommendation?",
            Content = new TextBlock
            {
                Text = $"""
                Use {applyRecommendation.RecommendedDeviceId} {applyRecommendation.RecommendedDeviceName} for controlled llama.cpp?

                NorraVio will use this device when starting controlled llama.cpp. You can change it later in llama.cpp settings.
                """,
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Apply recommendation",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };

        ContentDialogResult applyResult = await applyDialog.ShowAsync();
        if (applyResult == ContentDialogResult.Primary)
        {
            // ConfigureAwait(true) keeps the continuation on the UI context. The log entry is
            // written only after the apply has completed.
            await ViewModel.ApplyHardwareRecommendationAsync(applyRecommendation).ConfigureAwait(true);
            ViewModel.LogLlmSetupAssistantEvent(
                "LlmSetupAssistantHardwareRecommendationApplied",
                $"DeviceId={applyRecommendation.RecommendedDeviceId}");
        }
    }

    /// <summary>
    /// Rebuilds the model library cards in a fixed order: folder policy panel, next-steps panel,
    /// then one card per visible item, or the empty state. Descriptors come from two sources:
    /// scanned modules, which are added unfiltered, and manifest assets, which are filtered.
    /// </summary>
    private async Task RefreshModelLibraryPanelAsync()
    {
        // Both loads run before the panel null check, so the scan and manifest read happen even
        // when the panel is absent.
        IReadOnlyList<AiModuleScanResult> modules = await _modelLibraryStateService.ScanAsync();
        IReadOnlyList<AiAssetState> assets = await _assetManifestService.LoadAssetsAsync();

        if (ModelLibraryCardsPanel is null)
        {
            return;
        }

        await EnsureModelFolderInventoryLoadedAsync().ConfigureAwait(true);

        ModelLibraryCardsPanel.Children.Clear();
        ModelLibraryCardsPanel.Children.Add(CreateModelLibraryFolderPolicyPanel());

        // The scanning flag is published before the descriptors are built. The finally block
        // forces it back to false, even if DescribeItem throws.
        _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderScanning = _isScanningModelFolder;
        _backingFields.LastModelLibraryFolderScanUtcDateField = _lastModelFolderScanUtc;
        try
        {
            int categoriseCount = assets.Count;
            // Each manifest asset maps to the descriptor at the same index, described against the
            // normalized library folder. An empty manifest yields an empty array.
            ModelLibraryItemDescriptor[] categoriseDescriptors = categoriseCount <= 0 ? [] : new ModelLibraryItemDescriptor[categoriseCount];
            for (int categoriseItemIndex = 0; categoriseItemIndex < categoriseCount; categoriseItemIndex++)
            {
                AiAssetState asset = assets[categoriseItemIndex];
                categoriseDescriptors[categoriseItemIndex] = _modelLibraryStateService.DescribeItem(asset, _modelLibraryState.NormalizedFolder);
            }

            _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryCategoriseDescriptors = categoriseDescriptors;
        }
        finally
        {
            _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderScanning = false;
        }

        List<ModelLibraryItemDescriptor> visibleItems = [];

        foreach (AiModuleScanResult module in modules)
        {
            visibleItems.AddRange(_modelLibraryStateService.DescribeModule(module, _modelLibraryState.NormalizedFolder));
        }

        // Manifest items that are not models always pass. Model items pass only when
        // hardware-compatible and with a selectable path, so an incompatible model is dropped
        // while, for example, an OCR asset is kept.
        visibleItems.AddRange(_backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryCategoriseDescriptors
            .Where(item => !string.Equals(item.ItemKind, ModelLibraryItemKinds.Model, StringComparison.OrdinalIgnoreCase)
                || (item.IsHardwareCompatible && HasSelectableModelPathInVisibleModelLibrary(item))));
        // The limit is applied after the merge, so module descriptors, added first, lead the list
        // it receives.
        visibleItems = LimitModelLibraryDescriptorsForVisibleUi(visibleItems);

        // Built from the already limited list, so items trimmed by the limit play no part in the
        // specialist assistant maps.
        IEnumerable<SpecialistAssistantMap> specialistAssistantMaps = SpecialistAssistantMap.BuildForMissingModels(visibleItems);

        // Reconciliation runs only when the current folder scan summary differs (ordinal) from the
        // one stored at the last reconciliation. Storing it afterwards makes repeated refreshes
        // with the same summary skip this block.
        if (!string.Equals(_backingFields.LastModelLibraryReconciledSignatureField, _backingFields.LastModelLibraryFolderScanSummary, StringComparison.Ordinal))
        {
            // A deferred query: ReconcileSelectedModelPath and Any() each re-evaluate the filter
            // over visibleItems.
            IEnumerable<ModelLibraryItemDescriptor> selectableItems = visibleItems.Where(item =>
                string.Equals(item.ItemKind, ModelLibraryItemKinds.Model, StringComparison.OrdinalIgnoreCase)
                && item.IsHardwareCompatible
                && HasSelectableModelPathInVisibleModelLibrary(item));

            _backingFields.ModelLibraryLayoutRefreshCounterField.ReconcileSelectedModelPath(selectableItems);
            _backingFields.SelectableModelPathReconciled(modules);
            _backingFields.LastModelLibraryReconciledSignatureField = _backingFields.LastModelLibraryFolderScanSummary;

            // A model folder is written to runtime settings only when none is set and at least one
            // selectable model exists. The saved settings returned are then pushed into the UI.
            if (string.IsNullOrWhiteSpace(_backingFields.LlamaCppModelFolder) && selectableItems.Any())
            {
                LlmRuntimeSettings runtimeSettings = await _settingsService.UpdateRuntimeSettingsAsync(settings =>
                {
                    settings.LlamaCppModelFolder = _modelLibraryState.NormalizedFolder;
                });

                ApplyAppliedRuntimeSettingsInUi(runtimeSettings);
            }

            // Runs on every reconciliation, whether or not the folder was just written, and is
            // passed no runtime settings.
            await EnsureSelectableModelPathAdvertisedAsync(modules, runtimeSettings: null);
        }

        // The LLM readiness flag is true when any module whose kind name matches LargeLanguage
        // (compared as strings across the two kind enums) reports Ok. The action factory maps
        // vision assistants to Vision and every other assistant kind to Audio.
        ModelLibraryCardsPanel.Children.Add(_modelLibraryWorkflowRenderer.BuildNextStepsPanel(new BuildModelLibraryWorkflowRendererBuildNextStepsPanelArgsRunRuntimeState(_backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderState, _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderRootExists, _backingFields.ModelLibraryLayoutRefreshCounterField.LastModelLibraryFolderScanSummary, modules.Any(m => String.Equals(m.Kind.ToString(), LlmModuleKind.LargeLanguage.ToString(), StringComparison.OrdinalIgnoreCase)
                    ? m.Status == AiModuleStatus.Ok
                    : false), AreAllApplicableLlmModelsReady(modules, out _), _backingFields.ModelLibraryLayoutRefreshCounterField.LastModelLibraryFolderScanSummary, assistant => _assistantPresentationService.BuildSpecialistAssistantActions(new AssistantPresentationServiceBuildSpecialistAssistantActionsArgsWorkflowState(assistant.AssistantKind == TeacherAssistantKind.VisionAssistant
                    ? LlmModuleKind.Vision
                    : LlmModuleKind.Audio, _backingFields.ModelLibraryLayoutRefreshCounterField.AudioSpeechModelPath, _backingFields.ModelLibraryLayoutRefreshCounterField.LlamaCppModelPath, _backingFields.ModelLibraryLayoutRefreshCounterField.LlamaCppModelFolder, _backingFields.ModelLibraryLayoutRefreshCounterField.RunVisionScan, _backingFields.ModelLibraryLayoutRefreshCounterField.RunAudioScan, modules)), specialistAssistantMaps)));

        // The next-steps panel is already in place, so an empty library still shows it above the
        // empty state.
        if (visibleItems.Count == 0)
        {
            ModelLibraryCardsPanel.Children.Add(CreateModelLibraryEmptyState());
            return;
        }

        foreach (ModelLibraryItemDescriptor item in visibleItems)
        {
            ModelLibraryCardsPanel.Children.Add(CreateModelLibraryItemCard(item));
        }
    }

    /// <summary>
    /// Summarises a vault import preview and returns null on cancel, otherwise the user's choices.
    /// A checkbox is shown only for a preview that needs compatibility changes or replaces personal
    /// data.
    /// </summary>
    private async Task<(bool Accepted, bool ReplacePersonalData, bool AcceptLossyImport)?> ConfirmVaultImportAsync(
        StudentVaultImportPreviewResult preview)
    {
        var personalDataWillBeReplaced = preview.PersonalDataModuleInstalled;
        var compatibility = preview.CompatibilityRequired
            ? "Compatibility architecture changes are required, so each unsupported artifact will require specific confirmation."
            : "No compatibility architecture change was identified.";
        var module = preview.PersonalDataModuleInstalled
            ? "Personal database protection is installed on this computer."
            : "Personal database protection is not installed here. Only non-destructive content can be restored.";
        var classProfiles = preview.ClassCount == 0
            ? "The archive contains no class scope; application and unscoped evaluation settings will be preserved."
            : $"The archive contains {preview.ClassCount} class scope(s) and {preview.PersonalClassProfileCount} classroom profile(s).";
        // Three cases: the archive replaces personal rows; the module is installed but the archive
        // has none, so local rows stay; or the module is absent, so personal rows are not
        // restored.
        var personalDataMessage = preview.ReplacesPersonalPageData
            ? "Personal database rows and vault state will be replaced atomically after staging succeeds."
            : (personalDataWillBeReplaced
                ? "The archive contains no personal rows, so this computer's personal database rows will be preserved."
                : "Personal rows will not be restored until this computer has the matching local database encryption support.");
        var panel = new StackPanel
        {
            Width = 500,
            Spacing = 10
        };
        panel.Children.Add(new TextBlock { Text = $"Schema compatibility v{preview.MinimumReaderSchemaVersion} and writer v{preview.WriterSchemaVersion}.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = compatibility, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = module, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = classProfiles, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = personalDataMessage, TextWrapping = TextWrapping.Wrap });
        var acceptLossyImportCheckBox = preview.CompatibilityRequired
            ? new CheckBox
            {
                Content = "I understand that unsupported artifacts will be marked offline/inactive and no private row data or executable capability will be altered.",
                IsChecked = false
            }
            : null;
        if (acceptLossyImportCheckBox is not null) panel.Children.Add(acceptLossyImportCheckBox);
        var replacePersonalDataCheckBox = preview.ReplacesPersonalPageData
            ? new CheckBox
            {
                Content = "I understand that current personal rows and the affected class Evaluation Workflow config will be replaced from this archive.",
                IsChecked = false
            }
            : null;
        if (replacePersonalDataCheckBox is not null) panel.Children.Add(replacePersonalDataCheckBox);

        var dialog = new ContentDialog
        {
            Title = "Confirm protected-vault import",
            Content = panel,
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        dialog.IsPrimaryButtonEnabled = false;
        void ValidateImportConfirmation()
        {
            // An absent checkbox counts as ticked, so Import is enabled only when every checkbox
            // actually shown is ticked. The check is re-evaluated only from checkbox events.
            dialog.IsPrimaryButtonEnabled = (replacePersonalDataCheckBox?.IsChecked ?? true)
                && (acceptLossyImportCheckBox?.IsChecked ?? true);
        }
        if (replacePersonalDataCheckBox is not null) replacePersonalDataCheckBox.Checked += (_, _) => ValidateImportConfirmation();
        if (replacePersonalDataCheckBox is not null) replacePersonalDataCheckBox.Unchecked += (_, _) => ValidateImportConfirmation();
        if (acceptLossyImportCheckBox is not null) acceptLossyImportCheckBox.Checked += (_, _) => ValidateImportConfirmation();
        if (acceptLossyImportCheckBox is not null) acceptLossyImportCheckBox.Unchecked += (_, _) => ValidateImportConfirmation();
        // Each flag in the tuple is true only if its checkbox exists and is ticked; an absent
        // checkbox reports false.
        return (await dialog.ShowAsync()) == ContentDialogResult.Primary
            ? (true, replacePersonalDataCheckBox?.IsChecked == true, acceptLossyImportCheckBox?.IsChecked == true)
            : null;
    }

    private static void LogModelLibraryEvent(string eventName, string metadata = "")
    {
    }

    /// <summary>
    /// Opens an existing file or folder with the shell's default handler. A missing path shows
    /// missingMessage, and a launch failure shows the exception message. Both dialogs are
    /// fire-and-forget.
    /// </summary>
    private void OpenExistingPath(string path, string missingMessage)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
        {
            _ = ShowMessageDialogAsync("Local Model Folder", missingMessage);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _ = ShowMessageDialogAsync("Local Model Folder", ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the user accepts the move dialog. While disclosure is Active, the
    /// user must first confirm and pass the password lock through ForgetPeriodAsync; declining,
    /// canceling the prompt or a refused password returns false.
    /// </summary>
    private async Task<bool> ConfirmDatabaseMoveAsync(string newLocation)
    {
        var wasLocked = false;
        if (ViewModel.EvaluationDisclosureState == RerunDisclosureState.Active)
        {
            var lockDialog = new ContentDialog
            {
                Title = "Lock protected personal data before moving?",
                Content = "The move will proceed with no grace period. New and subsequent rows will be protected only if the current personal-data setup remains usable; data the operating system copies before that point remains outside the application's ability to delete.",
                PrimaryButtonText = "Lock and continue",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            if (await lockDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return false;
            }

            var lockPassword = await PromptForReveal.Forget(XamlRoot);
            // A canceled password prompt returns null and aborts the move.
            if (lockPassword is null) return false;
            if (await App.Services.GetRequiredService<SoldeRen.Repository.Contracts.IEvaluationTransparencyRepository>()
                    .ForgetPeriodAsync(lockPassword))
            {
                ViewModel.ClearEvaluationDisclosure();
                wasLocked = true;
            }
            else
            {
                var passwordDialog = new ContentDialog
                {
                    Title = "Personal data was not locked",
                    Content = "The password did not authorize locking this roster.",
                    PrimaryButtonText = "OK",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot
                };
                await passwordDialog.ShowAsync();
                return false;
            }
        }

        var oldLocation = ViewModel.CurrentDatabaseLocation;
        var actions = new StackPanel { Spacing = 10 };
        // The in-dialog lock button is offered only when locking did not already happen above.
        if (!wasLocked)
        {
            actions.Children.Add(new Button
            {
                Content = "Lock personal data for this move",
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
        }

        var dialog = new ContentDialog
        {
            Title = "Move NorraVio database?",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"NorraVio will close the original database, copy it to {newLocation}, and reconnect there only after verification. No data is deleted from the old location.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    actions
                }
            },
            PrimaryButtonText = "Move and restart",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (!wasLocked)
        {
            // Single() finds the one button added above. A successful lock hides the move dialog,
            // so its ShowAsync yields None and this method returns false; the move must be started
            // again.
            actions.Children.OfType<Button>().Single().Click += async (_, _) =>
            {
                var password = await PromptForReveal.Forget(XamlRoot);
                if (password is null) return;
                if (await App.Services.GetRequiredService<SoldeRen.Repository.Contracts.IEvaluationTransparencyRepository>().ForgetPeriodAsync(password))
                {
                    ViewModel.ClearEvaluationDisclosure();
                    wasLocked = true;
                    if (dialog.XamlRoot is not null) dialog.Hide();
                }
                else
                {
                    var passwordDialog = new ContentDialog
                    {
                        Title = "Personal data was not locked",
                        Content = "The password did not authorize locking this roster.",
                        PrimaryButtonText = "OK",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = XamlRoot
                    };
                    await passwordDialog.ShowAsync();
                }
            };
        }
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Lists backups with a placeholder entry when there are none. The primary button verifies the
    /// selected archive and keeps the dialog open, and a separate button restores it into an empty
    /// folder.
    /// </summary>
    private async void ManageBackups_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose an archive, then verify it or validate/restore it to a different empty folder. Restoration never overwrites NorraVio.db.",
            TextWrapping = TextWrapping.Wrap
        });
        // The ObservableCollection copies BackupItems, so the placeholder below goes only into the
        // displayed list. Handlers index ViewModel.BackupItems with list.SelectedIndex, which
        // lines up because both hold the same items in the same order.
        var backups = new ObservableCollection<MaintenanceBackup>(ViewModel.BackupItems);
        var list = new ListView
        {
            ItemsSource = backups,
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260,
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        if (backups.Count > 0)
        {
            list.SelectedIndex = 0;
        }
        else
        {
            // An explicit empty item avoids leaving the modal list focused with no visible guidance.
            backups.Add(new MaintenanceBackup(
                "No validated backups were found in the selected repository.",
                string.Empty,
                DateTimeOffset.MinValue.ToUniversalTime().ToString("O"),
                DateTimeOffset.MinValue.ToUniversalTime().ToString("O"),
                0));
            list.SelectedIndex = 0;
        }
        panel.Children.Add(list);
        // A separate explicit button avoids overloading the default button with
        // two destructive operations whose trusted-target scopes differ.
        var otherFolderButton = new Button { Content = "Validate/restore into another empty folder…", HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(otherFolderButton);
        var dialog = new ContentDialog
        {
            Title = "Manage NorraVio backups",
            Content = panel,
            PrimaryButtonText = "Verify selected",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // With no real backups the only entry is the placeholder, so verification is skipped
            // and the dialog stays open.
            if (ViewModel.BackupItems.Count == 0)
            {
                args.Cancel = true;
                return;
            }
            // Set before the first await, since the dialog reads Cancel when the handler first
            // yields. Results appear in separate message dialogs over the kept-open list.
            args.Cancel = true;
            // A negative SelectedIndex (nothing selected) falls back to the first backup.
            var selected = ViewModel.BackupItems[list.SelectedIndex < 0 ? 0 : list.SelectedIndex];
            // The read-only notice is passed only for encrypted archives; plain archives pass
            // null.
            var unlockConfirmed = await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>()
                .EnsureUnlockedAsync(XamlRoot, "Verify backup", selected.IsEncrypted
                    ? "This archive is encrypted. Unlocking opens it for read-only verification only; it neither restores nor changes the live database."
                    : null);
            if (!unlockConfirmed) return;
            try
            {
                int studentRows;
                int teacherRows;
                if (selected.IsEncrypted)
                {
                    var password = await PromptForPasswordAsync(
                        "Verify encrypted backup",
                        "Enter this encrypted archive's password. The password is not remembered or stored as supplied; byte-for-byte verification and a read-only snapshot check run first.");
                    // A canceled password prompt ends verification without a message.
                    if (password is null) return;
                    (studentRows, teacherRows) = ViewModel.VerifyEncryptedBackup(selected, password);
                }
                else
                {
                    (studentRows, teacherRows) = ViewModel.VerifyBackup(selected);
                }
                var titlePrefix = selected.IsEncrypted ? "Encrypted backup verified" : "Backup verified";
                var status = selected.IsEncrypted
                    ? "Encrypted backup verified without writing to the live database."
                    : "Backup verified without writing to the live database.";
                ViewModel.SetStatus(status);
                await ShowMessageDialogAsync(titlePrefix,
                    $"The archive matches its recorded SHA-256 hash and contains a complete verified database snapshot with {studentRows} students, {teacherRows} teachers, and {ViewModel.ClassCount} classes.");
            }
            catch (UnauthorizedAccessException ex)
            {
                await ShowMessageDialogAsync("Backup could not be decrypted", ex.Message);
            }
            catch (InvalidDataException ex)
            {
                // Distinguish wrong password from tampered/incomplete archives for locked zips
                string reason = string.Equals(
                    Path.GetExtension(selected.Path), ".zip", StringComparison.OrdinalIgnoreCase)
                    && ex.Message.Contains("encrypted", StringComparison.OrdinalIgnoreCase)
                    ? "The encrypted archive could not be decrypted. Check the password and try again."
                    : $"Backup failed verification: {ex.Message}";
                await ShowMessageDialogAsync("Backup not verified", reason);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                await ShowMessageDialogAsync("Backup could not be verified", ex.Message);
            }
        };
        otherFolderButton.Click += async (_, _) =>
        {
            if (ViewModel.BackupItems.Count == 0)
            {
                return;
            }
            var selected = ViewModel.BackupItems[list.SelectedIndex < 0 ? 0 : list.SelectedIndex];
            // Password-based restore stays available without device unlock because the
            // archive itself carries a password wrap. Plaintext restore needs a Protected
            // Content session because it would surface encrypted-at-rest rows in the flat
            // SQLite file.
            if (!selected.IsEncrypted && !await EnsureVaultTransferUnlockedAsync("Restore backup"))
            {
                return;
            }
            string? restorePassword = null;
            // A .zip extension selects the vault transfer path, which asks for the archive
            // password without a confirmation field; canceling that prompt aborts the restore.
            if (String.Equals(System.IO.Path.GetExtension(selected.Path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                var transfer = await PromptTransferPasswordAsync(
                    "Restore a protected-vault archive",
                    confirmationRequired: false);
                if (transfer is null)
                {
                    return;
                }
                restorePassword = transfer.Value.Password;
            }
            var confirmation = new ContentDialog
            {
                Title = "Restore to a new validated copy?",
                Content = "Select an empty folder. NorraVio will stage a fully validated database copy and only switch AppState after both the staged database and destination database verify successfully. Invalid database artifacts are never copied.",
                PrimaryButtonText = "Choose empty folder",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            if (await confirmation.ShowAsync()!=ContentDialogResult.Primary)
            {
                return;
            }
            var destination = await PickFolderAsync();
            // A null or blank folder means the picker was dismissed.
            if (string.IsNullOrWhiteSpace(destination))
            {
                return;
            }
            try
            {
                    // Password archives restore through the vault transfer route without
                    // overwriting the live database and return without the success dialog. Other
                    // backups use RestoreBackupAsync, whose returned path is shown to the user.
                    if (restorePassword is not null)
                    {
                        await ViewModel.RestoreVaultTransferAsync(selected.Path, restorePassword, overwriteLiveDatabase: false, destination);
                        return;
                    }
                var restored = await ViewModel.RestoreBackupAsync(selected, destination);
                await ShowMessageDialogAsync("Another copy restored",
                    $"A validated copy was verified at {restored}. No live database file was overwritten.");
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException)
            {
                await ShowMessageDialogAsync("Another copy was not restored", ex.Message);
            }
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Mutable working state for the text AI setup: route, runtime, folder, endpoint and model,
    /// plus model assignments. It defaults to the "Manual" route and a localhost endpoint.
    /// </summary>
    private sealed class TextSetupDraft
    {
        public string Route = "Manual";
        public string Runtime = string.Empty;
        public string Folder = string.Empty;
        public string Endpoint = "http://localhost:1234/v1";
        public string Model = string.Empty;
        public List<TextAiModelAssignment> Models = new();
    }

    /// <summary>
    /// Display data for one detected model file. As a positional record, equality compares all six
    /// strings.
    /// </summary>
    private sealed record DetectedLlmModel(string FilePath, string FileName, string SizeText, string SizeHint, string QuantHint, string SuggestedProfile);

    /// <summary>
    /// Passes the allowed extensions straight to the window file picker service; callers receive
    /// its path or null.
    /// </summary>
    private static async Task<string?> PickFileAsync(params string[] extensions)
    {
        return await WindowFilePickerService.PickFileAsync(extensions);
    }

    /// <summary>
    /// Binds the folder picker to App.CurrentWindow. Callers treat a null or blank result as
    /// cancellation.
    /// </summary>
    private static async Task<string?> PickFolderAsync()
    {
        return await PickFolderForWindowAsync(App.CurrentWindow);
    }
}
