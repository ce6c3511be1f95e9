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

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Any module other than Text or Vision falls through to the audio settings window.
    /// </summary>
    private async Task ShowLlmSetupAssistantFollowUpSettingsAsync(RuntimeLlmModuleKind module)
    {
        if (module == RuntimeLlmModuleKind.Text)
        {
            await ShowLargeLanguageModelSettingsWindowAsync();
        }
        else if (module == RuntimeLlmModuleKind.Vision)
        {
            await ShowVisionSettingsWindowAsync();
        }
        else
        {
            await ShowAudioSettingsWindowAsync();
        }
    }

    private async void LlmSetupAssistantSettings_Click(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which async void handlers
        // touching XAML need.
        await OpenAdvancedSettingsFromAssistantAsync("Large Language Model settings", () => ShowLargeLanguageModelSettingsWindowAsync()).ConfigureAwait(true);
    }

    private async void LlmSetupAssistantApplyHardwareRecommendation_Click(object sender, RoutedEventArgs e)
    {
        await ShowHardwareCheckDialogAsync().ConfigureAwait(true);
    }

    private async void ModelLibraryChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        string? folder = await PickFolderAsync();
        // A null result means the picker was cancelled, so the folder and the panel stay as they
        // are.
        if (folder is not null)
        {
            await ViewModel.SetModelLibraryFolderAsync(folder).ConfigureAwait(true);
            await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
        }
    }

    private async Task RefreshModelLibraryPanelAsync()
    {
        IReadOnlyList<AiModuleScanResult> modules = await _modelLibraryStateService.ScanAsync();
        IReadOnlyList<AiAssetState> assets = await _assetManifestService.LoadAssetsAsync();

        // Both scans have already run, so returning here when the panel is not built skips only
        // the UI work.
        if (ModelLibraryCardsPanel is null)
        {
            return;
        }

        await EnsureModelFolderInventoryLoadedAsync().ConfigureAwait(true);

        // The folder policy panel is always the first child; the next-steps panel and then the
        // item cards or the empty state follow it in that order.
        ModelLibraryCardsPanel.Children.Clear();
        ModelLibraryCardsPanel.Children.Add(CreateModelLibraryFolderPolicyPanel());

        // The scanning flag is cleared in the finally block, so an exception from DescribeItem
        // never leaves the panel marked as scanning.
        _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderScanning = _isScanningModelFolder;
        _backingFields.LastModelLibraryFolderScanUtcDateField = _lastModelFolderScanUtc;
        try
        {
            int categoriseCount = assets.Count;
            // A zero count yields an empty array, so the Where filter below still has a non-null
            // source.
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

        // Only model items must be hardware compatible and have a selectable path to show; other
        // item kinds from the asset manifest are always kept.
        visibleItems.AddRange(_backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryCategoriseDescriptors
            .Where(item => !string.Equals(item.ItemKind, ModelLibraryItemKinds.Model, StringComparison.OrdinalIgnoreCase)
                || (item.IsHardwareCompatible && HasSelectableModelPathInVisibleModelLibrary(item))));
        // The visible list is capped before specialist maps and reconciliation use it, so items
        // past the limit can never become the selected model.
        visibleItems = LimitModelLibraryDescriptorsForVisibleUi(visibleItems);

        IEnumerable<SpecialistAssistantMap> specialistAssistantMaps = SpecialistAssistantMap.BuildForMissingModels(visibleItems);

        // Reconciliation runs once per scan summary: the signature is set to the current summary
        // below, so later refreshes with an unchanged summary skip reselecting the model path and
        // rewriting runtime settings.
        if (!string.Equals(_backingFields.LastModelLibraryReconciledSignatureField, _backingFields.LastModelLibraryFolderScanSummary, StringComparison.Ordinal))
        {
            IEnumerable<ModelLibraryItemDescriptor> selectableItems = visibleItems.Where(item =>
                string.Equals(item.ItemKind, ModelLibraryItemKinds.Model, StringComparison.OrdinalIgnoreCase)
                && item.IsHardwareCompatible
                && HasSelectableModelPathInVisibleModelLibrary(item));

            _backingFields.ModelLibraryLayoutRefreshCounterField.ReconcileSelectedModelPath(selectableItems);
            _backingFields.SelectableModelPathReconciled(modules);
            _backingFields.LastModelLibraryReconciledSignatureField = _backingFields.LastModelLibraryFolderScanSummary;

            // The model folder is set only when none is configured and at least one selectable
            // model exists, so a folder the user chose is never overwritten here.
            if (string.IsNullOrWhiteSpace(_backingFields.LlamaCppModelFolder) && selectableItems.Any())
            {
                LlmRuntimeSettings runtimeSettings = await _settingsService.UpdateRuntimeSettingsAsync(settings =>
                {
                    settings.LlamaCppModelFolder = _modelLibraryState.NormalizedFolder;
                });

                ApplyAppliedRuntimeSettingsInUi(runtimeSettings);
            }

            // Called with null runtime settings on every reconcile, including when the settings
            // update above did not run.
            await EnsureSelectableModelPathAdvertisedAsync(modules, runtimeSettings: null);
        }

        // The first ready flag compares module kinds by their names, ignoring case, because the
        // scan results and LlmModuleKind are separate enum types.
        ModelLibraryCardsPanel.Children.Add(_modelLibraryWorkflowRenderer.BuildNextStepsPanel(new BuildModelLibraryWorkflowRendererBuildNextStepsPanelArgsRunRuntimeState(_backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderState, _backingFields.ModelLibraryLayoutRefreshCounterField.ModelLibraryFolderRootExists, _backingFields.ModelLibraryLayoutRefreshCounterField.LastModelLibraryFolderScanSummary, modules.Any(m => String.Equals(m.Kind.ToString(), LlmModuleKind.LargeLanguage.ToString(), StringComparison.OrdinalIgnoreCase)
                    ? m.Status == AiModuleStatus.Ok
                    : false), AreAllApplicableLlmModelsReady(modules, out _), _backingFields.ModelLibraryLayoutRefreshCounterField.LastModelLibraryFolderScanSummary, assistant => _assistantPresentationService.BuildSpecialistAssistantActions(new AssistantPresentationServiceBuildSpecialistAssistantActionsArgsWorkflowState(assistant.AssistantKind == TeacherAssistantKind.VisionAssistant
                    ? LlmModuleKind.Vision
                    : LlmModuleKind.Audio, _backingFields.ModelLibraryLayoutRefreshCounterField.AudioSpeechModelPath, _backingFields.ModelLibraryLayoutRefreshCounterField.LlamaCppModelPath, _backingFields.ModelLibraryLayoutRefreshCounterField.LlamaCppModelFolder, _backingFields.ModelLibraryLayoutRefreshCounterField.RunVisionScan, _backingFields.ModelLibraryLayoutRefreshCounterField.RunAudioScan, modules)), specialistAssistantMaps)));

        // The next-steps panel is already added, so an empty library still shows its guidance
        // above the empty state.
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
    /// Logging failures are swallowed so a diagnostics error never breaks a settings action.
    /// </summary>
    private static void LogModelLibraryEvent(string eventName, string detail = "", int queryCount = 1)
    {
        try
        {
            AppPerformanceLog.Record(eventName, detail, queryCount);
        }
        catch
        {
            // Diagnostics only.
        }
    }

    private async void ModelLibraryOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Blank or missing folders get the message directly, without going through
        // OpenExistingPath.
        if (!string.IsNullOrWhiteSpace(ViewModel.LlamaCppModelFolder) && Directory.Exists(ViewModel.LlamaCppModelFolder))
        {
            OpenExistingPath(ViewModel.LlamaCppModelFolder, "The local model folder does not exist yet.");
        }
        else
        {
            await ShowMessageDialogAsync("Local Model Folder", "The local model folder does not exist yet.");
        }
    }

    private async void ModelLibraryCreateFoldersHere_Click(object sender, RoutedEventArgs e)
    {
        // The panel is rescanned after folder creation so the new folders appear in the cards.
        await ViewModel.CreateMissingModelLibraryFoldersAsync().ConfigureAwait(true);
        await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
    }

    private async void ModelLibraryRefresh_Click(object sender, RoutedEventArgs e)
    {
        LogModelLibraryEvent("ModelLibraryRefreshScanClicked", "");
        // The new summary differs from the reconciled signature whenever it changed, which makes
        // RefreshModelLibraryPanelAsync reconcile again.
        _backingFields.LastModelLibraryFolderScanSummary = BuildModelLibraryScanSummary();
        LogModelLibraryEvent("ModelLibraryRefreshScanCompleted", BuildModelLibraryCountDiagnostics());
        await RefreshModelLibraryPanelAsync().ConfigureAwait(true);
    }
}
