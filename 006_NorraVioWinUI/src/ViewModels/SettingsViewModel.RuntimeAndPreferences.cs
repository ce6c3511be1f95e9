/*
 * Backs the settings page's runtime and preference handling: refreshing the GPU device list for
 * llama.cpp, starting, stopping and restarting the model runtime, handing out log and diagnostics
 * paths, keeping the Whisper model selection in step with its path, and filling the option lists.
 * Preferences move both ways. ApplyPreferences copies a stored AppPreferences into the bound
 * properties with fallbacks and clamps, and ToPreferences builds a new one from those properties
 * with matching normalization. Device refresh shares one cancellation source and operation id with
 * the rest of the view model through interlocked swaps, so a newer refresh cancels an older one.
 * Static option lists must be loaded before ApplyPreferences, because EnsureOption falls back
 * whenever a list is empty.
 */
using System.Collections.ObjectModel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Models.ModelCatalog;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Audio;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
        /// <summary>
        /// Only one refresh is meant to be live at a time: the new source replaces the shared one
        /// atomically and the old one is canceled. Cleanup clears the shared field and the
        /// operation id only while they still belong to this call, so a newer refresh started
        /// meanwhile keeps its own.
        /// </summary>
        public async Task RefreshLlamaCppDevicesAsync()
        {
            var operationId = Guid.NewGuid().ToString("N");
            // The 20-second timeout makes this source cancel itself, which is why the cancellation
            // reason defaults to "Timeout" below.
            var refreshCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var previous = Interlocked.Exchange(ref _settingsDeviceRefreshCancellation, refreshCancellation);
            _settingsDeviceRefreshOperationId = operationId;
            _settingsDeviceRefreshCancellationReason = "Timeout";
            // The previous source may already be disposed by its own call's cleanup, so
            // ObjectDisposedException from Cancel is swallowed.
            try { previous?.Cancel(); } catch (ObjectDisposedException) { }
            EnsureBaseDeviceOptions();
            LlamaCppDetectedDevicesText = "Detecting devices…";
            var settings = CreateCurrentLlamaCppSettings();
            // This early exit happens before the try block, so it repeats the cleanup from the
            // finally block by hand. Removing any of these steps would leave a disposed source in
            // the shared field or a stale operation id.
            if (string.IsNullOrWhiteSpace(settings.ExecutablePath) || !File.Exists(settings.ExecutablePath))
            {
                LlamaCppDetectedDevicesText = "Select llama-server.exe to detect CUDA/Vulkan devices.";
                SelectDeviceOptionById(LlamaCppSelectedDeviceId);
                // CompareExchange clears the field only if it still holds this call's source, so a
                // source installed by a later refresh is not removed.
                Interlocked.CompareExchange(ref _settingsDeviceRefreshCancellation, null, refreshCancellation);
                if (string.Equals(_settingsDeviceRefreshOperationId, operationId, StringComparison.Ordinal)) { _settingsDeviceRefreshOperationId = string.Empty; }
                refreshCancellation.Dispose();
                return;
            }
            try
            {
                await _runtimeLoggingService.LogRuntimeEventAsync(
                    $"SettingsDeviceRefreshStarted; operationId={operationId}; ctsOwner=SettingsViewModel.RefreshLlamaCppDevicesAsync; timeoutSeconds=20");
                var devices = await _llamaCppRuntimeService.DetectDevicesAsync(settings, refreshCancellation.Token);
                // The base options are rebuilt after detection, so entries from an earlier refresh
                // are assumed to be replaced before the GPUs are added again.
                EnsureBaseDeviceOptions();
                foreach (var device in devices.Where(device => !device.IsCpu))
                {
                    // Each GPU goes in just before the last option and never at index 0, so
                    // detection order is kept between the first and last entries. Example: [First,
                    // Last] becomes [First, G1, Last] after G1 (index max(1, 1) = 1) and then
                    // [First, G1, G2, Last] after G2 (index 2). With a single option, max(1, 0) =
                    // 1 appends at the end.
                    LlamaCppDeviceOptions.Insert(
                        Math.Max(1, LlamaCppDeviceOptions.Count - 1),
                        new LlamaCppDeviceOption(
                            device.SelectionId,
                            device.DeviceId + " - " + device.DisplayName,
                            device.Backend,
                            device.DisplayName));
                }

                var gpuCount = devices.Count(device => !device.IsCpu);
                var recommendationText =
                    "Auto recommended: discrete GPUs, then integrated GPUs, then CPU. " +
                    "Previous success ranks devices within their hardware class.";
                // Auto is taken as the first non-CPU device in the order the service returned, so
                // this text relies on that order being the ranking described in
                // recommendationText.
                var auto = devices.FirstOrDefault(device => !device.IsCpu);
                var autoText = auto is null
                    ? string.Empty
                    : $" {auto.DisplayName} ({auto.TotalMemoryMiB / 1024d:0.#} GB VRAM) — Detected. " +
                      $"Runtime support: {string.Join(", ", devices.Select(device => device.Backend).Distinct(StringComparer.OrdinalIgnoreCase))}. " +
                      $"Auto currently prefers {auto.DeviceId}.";
                // Warns only when the first GPU is integrated while some detected device is
                // discrete.
                var integratedWarning = auto is not null && auto.IsIntegrated && devices.Any(device => device.IsDiscrete)
                    ? " Auto selected an integrated GPU although a discrete GPU is available. This may be slower."
                    : string.Empty;
                LlamaCppDetectedDevicesText = gpuCount == 0
                    ? "No CUDA/Vulkan GPU devices detected. CPU only is available."
                    : $"{gpuCount} GPU device(s) detected. {recommendationText}{autoText}{integratedWarning}";
                // The stored device id is selected again after the list is rebuilt, so the
                // previous choice stays selected when it is still present.
                SelectDeviceOptionById(LlamaCppSelectedDeviceId);
            }
            catch (OperationCanceledException) when (refreshCancellation.IsCancellationRequested)
            {
                // Only cancellations of this call's own source land here, whether from the timeout
                // or from a caller. An OperationCanceledException raised for any other token
                // matches neither catch filter and propagates.
                await _runtimeLoggingService.LogRuntimeEventAsync(
                    $"SettingsDeviceRefreshCanceled; operationId={operationId}; reason={_settingsDeviceRefreshCancellationReason}");
                LlamaCppDetectedDevicesText = "Device refresh was canceled. CPU only remains available.";
                SelectDeviceOptionById(LlamaCppSelectedDeviceId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException) { LlamaCppDetectedDevicesText = "Device detection failed. CPU only remains available."; SelectDeviceOptionById(LlamaCppSelectedDeviceId); }
            finally
            {
                Interlocked.CompareExchange(ref _settingsDeviceRefreshCancellation, null, refreshCancellation);
                if (string.Equals(_settingsDeviceRefreshOperationId, operationId, StringComparison.Ordinal)) { _settingsDeviceRefreshOperationId = string.Empty; }
                refreshCancellation.Dispose();
            }
        }

        public async Task StartLlamaCppDefaultAsync()
        {
            // IsTestingAiConnection serves as a re-entrancy guard: a second start while one is
            // running returns immediately instead of queueing.
            if (IsTestingAiConnection)
            {
                return;
            }

            IsTestingAiConnection = true;
            try
            {
                // Preferences are saved before building the settings and ensuring the model, so
                // the runtime starts from what was just persisted.
                await SavePreferencesWithMachineAiConfigurationAsync();
                var settings = CreateCurrentLlamaCppSettings();
                // The tier and context are resolved once each for both the requested and the
                // resolved fields. The token is None, so the start cannot be canceled from here,
                // and any exception propagates after the finally block resets the guard.
                var result = await _modelRuntimeService.EnsureModelAsync(new ModelRequirement
                {
                    ModelTier = GetSelectedSettingsModelTier(),
                    ResolvedModelTier = GetSelectedSettingsModelTier(),
                    RequestedContextSize = GetContextForTier(settings, GetSelectedSettingsModelTier()),
                    ResolvedContextSize = GetContextForTier(settings, GetSelectedSettingsModelTier()),
                    TaskKind = AiTaskKind.MaterialDraft,
                    Reason = "Settings Start / Warm Load Default"
                }, CancellationToken.None);
                ApplyRuntimeEnsureResult(result);
                StatusText = result.Message;
            }
            finally
            {
                IsTestingAiConnection = false;
            }
        }

        public async Task StopLlamaCppRuntimeAsync()
        {
            // The startup test is canceled first so it does not race the stop. The status is then
            // refreshed from the service rather than assumed.
            CancelTextAiStartupTest("RuntimeStopRequested");
            await _modelRuntimeService.StopAsync(CancellationToken.None);
            await RefreshLlamaCppRuntimeStatusAsync();
            StatusText = "llama.cpp runtime stopped.";
        }

        public async Task RestartLlamaCppRuntimeAsync()
        {
            // A restart is simply a stop followed by a default start. If the start is skipped by
            // its busy guard, the runtime stays stopped.
            await StopLlamaCppRuntimeAsync();
            await StartLlamaCppDefaultAsync();
        }

        public void ApplySelectedAiModel()
        {
            // A blank selection changes nothing except the status texts. AiModelName itself is
            // persisted only by a later save.
            if (string.IsNullOrWhiteSpace(SelectedAvailableAiModel))
            {
                AiConnectionStatusText = "Select an available model first.";
                StatusText = AiConnectionStatusText;
                return;
            }

            AiModelName = SelectedAvailableAiModel;
            AiConnectionStatusText = "Selected model applied. Click Save to apply.";
            StatusText = AiConnectionStatusText;
        }

        public void RestoreEldeNorDefaults()
        {
            ApplyEldeNorDefaults();
            AiConnectionStatusText = "Local HTTP API defaults restored. Click Save to apply.";
            StatusText = AiConnectionStatusText;
        }

        public void Cancel()
        {
            // Pending startup tests and device refreshes are canceled before leaving the page, so
            // their results do not arrive after navigation.
            CancelTextAiStartupTest("SettingsNavigation");
            CancelSettingsDeviceRefresh("SettingsNavigation");
            _navigationService.NavigateTo("home", false);
        }

        /// <summary>
        /// All log paths below hang off the logs folder from CreateCurrentLlamaCppSettings, so they
        /// follow the settings shown on the page rather than only the saved ones.
        /// </summary>
        public string GetLlamaCppLogsFolderPath()
        {
            return CreateCurrentLlamaCppSettings().LogsFolder;
        }

        public string GetLlamaCppRuntimeLogPath()
        {
            return Path.Combine(GetLlamaCppLogsFolderPath(), "ai-runtime.log");
        }

        public string GetLlamaCppRequestLogPath()
        {
            return Path.Combine(GetLlamaCppLogsFolderPath(), "ai-requests.log");
        }

        public string GetLlamaCppOcrDiagnosticsLogPath()
        {
            return Path.Combine(GetLlamaCppLogsFolderPath(), "ai-ocr-diagnostics.log");
        }

        public string GetLlamaCppAudioDiagnosticsLogPath()
        {
            return Path.Combine(GetLlamaCppLogsFolderPath(), "ai-audio-diagnostics.log");
        }

        public string GetAudioProcessTraceLogPath()
        {
            return AudioProcessTraceLogger.EnsureLogFile();
        }

        public string GetLocalRuntimeStoreFolderPath()
        {
            // CreateDirectory does nothing when the folder already exists, so callers always get a
            // path that exists.
            var folder = _audioRuntimeProbeService.GetLocalRuntimeStoreFolderPath();
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetAudioDiagnosticsClipboardText()
        {
            return _lastAudioDiagnosticsText;
        }

        public string GetWhisperProbeCommandClipboardText()
        {
            return _lastWhisperProbeCommandText;
        }

        public void ClearSavedAudioRuntimeVerification()
        {
            _audioRuntimeProbeService.ClearSavedAudioRuntimeVerification();
            RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            SetStatus("Saved audio runtime verification cleared for this computer.");
        }

        public void SetStatus(string status)
        {
            StatusText = status;
            AiConnectionStatusText = status;
        }

        /// <summary>
        /// Builds the user message, then the summary if it has text, then a headed raw-details
        /// block after a blank line if it has text. The final Trim removes the trailing line break
        /// left by the last AppendLine.
        /// </summary>
        private static string BuildAudioDiagnosticsClipboardText(AudioRuntimeProbeResult probe)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(probe.UserMessage);
            if (!string.IsNullOrWhiteSpace(probe.DiagnosticsSummary))
            {
                builder.AppendLine(probe.DiagnosticsSummary);
            }

            if (!string.IsNullOrWhiteSpace(probe.RawDetailsForDebug))
            {
                builder.AppendLine();
                builder.AppendLine("Raw metadata-safe details");
                builder.AppendLine(probe.RawDetailsForDebug);
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Makes SelectedWhisperModel match LlamaCppWhisperModelPath. An installed entry whose file
        /// path resolves to the same full path, compared ignoring case, is preferred over a custom
        /// entry built from the path.
        /// </summary>
        private void RefreshSelectedWhisperModelFromPath()
        {
            // This runs first so that a path not covered by any installed model has a custom entry
            // in the list before matching starts.
            AddCustomSelectedWhisperModelIfNeeded();
            if (InstalledWhisperModels.Count == 0)
            {
                SelectedWhisperModel = string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath)
                    ? null
                    : InstalledModelInfo.FromCustomPath(LlamaCppWhisperModelPath!);
                UpdateWhisperModelInstallStateText();
                return;
            }

            var selectedFullPath = string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath)
                ? string.Empty
                : Path.GetFullPath(LlamaCppWhisperModelPath);
            var match = string.IsNullOrWhiteSpace(selectedFullPath)
                ? null
                : InstalledWhisperModels.FirstOrDefault(model =>
                    !string.IsNullOrWhiteSpace(model.FilePath) &&
                    string.Equals(Path.GetFullPath(model.FilePath!), selectedFullPath, StringComparison.OrdinalIgnoreCase));
            // The flag is set during the assignment and then restored to its earlier value instead
            // of cleared, so a refresh nested inside another refresh does not end the outer one's
            // state.
            var wasRefreshing = _isRefreshingWhisperModels;
            _isRefreshingWhisperModels = true;
            try
            {
                SelectedWhisperModel = match ?? (string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath)
                    ? null
                    : InstalledModelInfo.FromCustomPath(LlamaCppWhisperModelPath!));
            }
            finally
            {
                _isRefreshingWhisperModels = wasRefreshing;
            }

            UpdateWhisperModelInstallStateText();
        }

        private void AddCustomSelectedWhisperModelIfNeeded()
        {
            // Stale custom entries are removed first, walking backwards so RemoveAt never shifts
            // an index not yet visited. Matching on Id ignores case, and every entry with that id
            // is removed, not just the first.
            for (var index = InstalledWhisperModels.Count - 1; index >= 0; index--)
            {
                if (string.Equals(InstalledWhisperModels[index].Id, "custom-whisper-model", StringComparison.OrdinalIgnoreCase))
                {
                    InstalledWhisperModels.RemoveAt(index);
                }
            }

            if (string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath))
            {
                return;
            }

            // Full paths are compared ignoring case, so "C:\Models\a.bin" and
            // "c:\models\..\models\A.BIN" count as the same file and no custom duplicate is added.
            var selectedFullPath = Path.GetFullPath(LlamaCppWhisperModelPath);
            var alreadyInstalled = InstalledWhisperModels.Any(model =>
                !string.IsNullOrWhiteSpace(model.FilePath) &&
                string.Equals(Path.GetFullPath(model.FilePath!), selectedFullPath, StringComparison.OrdinalIgnoreCase));
            if (!alreadyInstalled)
            {
                InstalledWhisperModels.Add(InstalledModelInfo.FromCustomPath(LlamaCppWhisperModelPath));
            }
        }

        private void UpdateWhisperModelInstallStateText()
        {
            var selected = SelectedWhisperModel;
            if (selected is null)
            {
                WhisperModelInstallStateText = "No Whisper model selected.";
                return;
            }

            // Any install state not listed here, including ones added later, is shown as "Not
            // installed".
            var state = selected.InstallState switch
            {
                ModelInstallState.Installed => "Installed",
                ModelInstallState.UnknownLocalModel => "Unknown local model",
                ModelInstallState.CustomPath => "Custom path",
                ModelInstallState.MissingFile => "Missing file",
                _ => "Not installed"
            };
            var file = string.IsNullOrWhiteSpace(selected.FileName) ? "(no file selected)" : selected.FileName;
            // A detected profile wins over the recommended one. The result looks like "Installed:
            // model.bin (Balanced)", and the parentheses are dropped when both profiles are blank.
            var profile = string.IsNullOrWhiteSpace(selected.DetectedProfile)
                ? selected.RecommendedProfile
                : selected.DetectedProfile;
            WhisperModelInstallStateText = string.IsNullOrWhiteSpace(profile)
                ? $"{state}: {file}"
                : $"{state}: {file} ({profile})";
        }

        private void LoadStaticOptions()
        {
            // Each list is cleared and refilled, so calling this again does not duplicate entries.
            // The texts here are the canonical spellings that EnsureOption returns.
            Replace(LanguageOptions, ["English"]);
            Replace(ThemeOptions, ["System", "Light", "Dark"]);
            Replace(ExportFormatOptions, ["Clipboard", "PDF", "Word"]);
            Replace(WordExportFormattingPresetOptions, ["Standard (Arial)", "Classic (Times New Roman)", "Modern (Segoe UI)", "Fun (Comic Sans MS)"]);
            Replace(PerformanceLevelOptions, ["Mixed", "High", "Average", "Needs support", "Custom"]);
            Replace(AiProcessingModeOptions, ["LocalHttpApi", "ControlledLlamaCppServer"]);
            Replace(LlamaCppModelSelectionModeOptions, ["Auto", "Manual"]);
            Replace(LlamaCppManualModelTierOptions, ["Light", "Default", "Performance"]);
            Replace(LlamaCppVisionProfileOptions, ["default-vision"]);
            Replace(LlamaCppAudioBackendOptions, ["whisper.cpp CLI (recommended)", "Gemma 4 mtmd CLI (experimental, currently blocked)"]);
            Replace(LlamaCppAudioLanguageOptions, ["Auto", "German", "English", "French", "Spanish", "Italian", "Portuguese", "Dutch", "Polish", "Latin", "Other"]);
            Replace(LlamaCppWhisperModelPresetOptions, ["Fast / lower accuracy", "Balanced", "Accurate / slower"]);
            Replace(LlamaCppWhisperGpuModeOptions, ["Auto", "CPU", "GPU"]);
            Replace(LlamaCppVisionDetailLevelOptions, [
                "Fast",
                "Standard",
                "FineOcr",
                "Custom"]);
        }

        /// <summary>
        /// School years depend on today's date, so reloading on another day can offer a different
        /// set. Institution options come last because they depend on DefaultCountryCode.
        /// </summary>
        private void LoadDynamicOptions()
        {
            CountryOptions.Clear();
            foreach (var country in _institutionSuggestionService.GetCountries())
            {
                CountryOptions.Add(country);
            }

            SchoolYearOptions.Clear();
            foreach (var schoolYear in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
            {
                SchoolYearOptions.Add(schoolYear);
            }

            TermOptions.Clear();
            foreach (var term in _termSuggestionService.GetTerms())
            {
                TermOptions.Add(term);
            }

            RefreshInstitutionOptions();
        }

        private void RefreshInstitutionOptions()
        {
            // Authorities are refreshed before institution types, because the type query reads
            // DefaultAuthorityRegion, which the first refresh may reset to empty.
            RefreshAuthorityRegionOptions();
            RefreshInstitutionTypeOptions();
        }

        private void RefreshAuthorityRegionOptions()
        {
            var previous = DefaultAuthorityRegion;
            AuthorityRegionOptions.Clear();
            foreach (var authority in _institutionSuggestionService.GetAuthoritiesForCountry(DefaultCountryCode))
            {
                AuthorityRegionOptions.Add(authority);
            }

            // A previous value that is missing from the new list is cleared. The check ignores
            // case but does not trim.
            if (!ContainsOption(AuthorityRegionOptions, previous))
            {
                DefaultAuthorityRegion = string.Empty;
            }
        }

        private void RefreshInstitutionTypeOptions()
        {
            var previous = DefaultInstitutionType;
            InstitutionTypeOptions.Clear();
            foreach (var institutionType in _institutionSuggestionService.GetInstitutionTypes(DefaultCountryCode, DefaultAuthorityRegion))
            {
                InstitutionTypeOptions.Add(institutionType);
            }

            if (!ContainsOption(InstitutionTypeOptions, previous))
            {
                DefaultInstitutionType = string.Empty;
            }
        }

        /// <summary>
        /// Every value read from storage is normalized here. Option values are matched to the lists
        /// ignoring case, numbers are clamped or replaced when non-positive, and nulls become empty
        /// strings or service defaults. A partly filled or hand-edited preferences object therefore
        /// still yields a valid form.
        /// </summary>
        private void ApplyPreferences(AppPreferences preferences)
        {
            PreferredLanguage = EnsureOption(LanguageOptions, preferences.PreferredLanguage, "English");
            PreferredTheme = EnsureOption(ThemeOptions, preferences.PreferredTheme, "System");
            PreferredName = preferences.PreferredName ?? string.Empty;
            DefaultCountryCode = preferences.DefaultCountryCode ?? string.Empty;
            DefaultAuthorityRegion = preferences.DefaultAuthorityRegion ?? string.Empty;
            DefaultInstitutionType = preferences.DefaultInstitutionType ?? string.Empty;
            DefaultPerformanceLevel = EnsureOption(
                PerformanceLevelOptions,
                preferences.DefaultPerformanceLevel ?? "Mixed",
                "Mixed");
            // Zero or negative lengths become 45. Any positive value, however large, is kept.
            DefaultLessonLengthMinutes = preferences.DefaultLessonLengthMinutes <= 0
                ? 45
                : preferences.DefaultLessonLengthMinutes;
            AutoSelectCurrentSchoolYear = preferences.AutoSelectCurrentSchoolYear;
            AutoSelectCurrentTerm = preferences.AutoSelectCurrentTerm;
            PreferredSchoolYear = preferences.PreferredSchoolYear ?? _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
            PreferredTerm = preferences.PreferredTerm ?? _termSuggestionService.GetDefaultTerm();
            ReopenLastWorkspace = preferences.ReopenLastWorkspace;
            OpenFilesIntoWorkspace = preferences.OpenFilesIntoWorkspace;
            PersistNonWorkspaceContext = preferences.PersistNonWorkspaceContext;
            ClearWorkspaceOnExit = preferences.ClearWorkspaceOnExit;
            PreferredExportFormat = EnsureOption(ExportFormatOptions, preferences.PreferredExportFormat, "Clipboard");
            WordExportFormattingPreset = EnsureOption(
                WordExportFormattingPresetOptions,
                preferences.WordExportFormattingPreset,
                "Standard (Arial)");
            WordExportBodyFontSize = Clamp(preferences.WordExportBodyFontSize, 8, 18);
            WordExportHeadingFontSize = Clamp(preferences.WordExportHeadingFontSize, 10, 24);
            WordExportLineSpacing = Clamp(preferences.WordExportLineSpacing, 1, 2);
            // The mode is normalized once and used both to choose the provider label and to set
            // AiProcessingMode further down.
            var processingMode = NormalizeAiProcessingMode(preferences.AiProcessingMode);
            AiProvider = processingMode == "ControlledLlamaCppServer"
                ? "NorraVio llama.cpp runtime"
                : EmptyToDefault(preferences.AiProvider, "LM Studio");
            AiBaseUrl = EmptyToDefault(preferences.AiBaseUrl, "http://127.0.0.1:1234/v1");
            AiModelName = preferences.AiModelName ?? string.Empty;
            AiTemperature = Clamp(preferences.AiTemperature, 0, 2);
            // Material tokens get a floor of 4096 when loaded: 0 or -1 becomes 4096, 2048 becomes
            // 4096, and 8192 stays 8192. The worksheet and lesson limits replace only non-positive
            // values.
            AiMaxTokensMaterial = preferences.AiMaxTokensMaterial <= 0 ? 4096 : Math.Max(preferences.AiMaxTokensMaterial, 4096);
            AiMaxTokensWorksheet = preferences.AiMaxTokensWorksheet <= 0 ? 4096 : preferences.AiMaxTokensWorksheet;
            AiMaxTokensLesson = preferences.AiMaxTokensLesson <= 0 ? 4096 : preferences.AiMaxTokensLesson;
            AiRequestTimeoutSeconds = preferences.AiRequestTimeoutSeconds <= 0 ? 120 : preferences.AiRequestTimeoutSeconds;
            AllowOnlyEldeNorEndpoints = preferences.AllowOnlyEldeNorEndpoints;
            LocalHttpApiSupportsImageUnderstanding = preferences.LocalHttpApiSupportsImageUnderstanding;
            LocalHttpContextWindow = preferences.LocalHttpContextWindow <= 0 ? 8192 : preferences.LocalHttpContextWindow;
            // Values below -1 collapse to -1, so -5 becomes -1, while -1 and above are kept as
            // they are. The seed on the following lines is handled the same way.
            LocalHttpGpuOffloadLayers = Math.Max(-1, preferences.LocalHttpGpuOffloadLayers);
            LocalHttpTopP = Clamp(preferences.LocalHttpTopP, 0, 1);
            LocalHttpRepeatPenalty = Clamp(preferences.LocalHttpRepeatPenalty, 0, 2);
            LocalHttpSeed = Math.Max(-1, preferences.LocalHttpSeed);
            AiProcessingMode = processingMode;
            AiConnectionStatusText = FormatConnectionStatus(preferences.AiConnectionStatus);
            // Pipeline preferences are kept as loaded, with a fresh default instance when absent,
            // rather than spread into properties here.
            _loadedAiPipelinePreferences = preferences.AiPipelinePreferences ?? new AiPipelinePreferences();
            // The llama.cpp settings are applied last, after the processing mode and the other AI
            // fields are set.
            ApplyLlamaCppSettings(preferences.LlamaCppSettings);
        }

        private AppPreferences ToPreferences()
        {
            // Blank strings are saved as null where ApplyPreferences has a ?? fallback, so a
            // reload picks the default again. The other strings get a default and are trimmed.
            return new AppPreferences
            {
                PreferredLanguage = EmptyToDefault(PreferredLanguage, "English"),
                PreferredTheme = EmptyToDefault(PreferredTheme, "System"),
                PreferredName = EmptyToNull(PreferredName),
                DefaultCountryCode = EmptyToNull(DefaultCountryCode),
                DefaultAuthorityRegion = EmptyToNull(DefaultAuthorityRegion),
                DefaultInstitutionType = EmptyToNull(DefaultInstitutionType),
                DefaultPerformanceLevel = EmptyToNull(DefaultPerformanceLevel),
                DefaultLessonLengthMinutes = DefaultLessonLengthMinutes,
                AutoSelectCurrentSchoolYear = AutoSelectCurrentSchoolYear,
                AutoSelectCurrentTerm = AutoSelectCurrentTerm,
                PreferredSchoolYear = EmptyToNull(PreferredSchoolYear),
                PreferredTerm = EmptyToNull(PreferredTerm),
                ReopenLastWorkspace = ReopenLastWorkspace,
                OpenFilesIntoWorkspace = OpenFilesIntoWorkspace,
                PersistNonWorkspaceContext = PersistNonWorkspaceContext,
                ClearWorkspaceOnExit = ClearWorkspaceOnExit,
                PreferredExportFormat = EmptyToDefault(PreferredExportFormat, "Clipboard"),
                WordExportFormattingPreset = EnsureOption(
                    WordExportFormattingPresetOptions,
                    WordExportFormattingPreset,
                    "Standard (Arial)"),
                WordExportBodyFontSize = Clamp(WordExportBodyFontSize, 8, 18),
                WordExportHeadingFontSize = Clamp(WordExportHeadingFontSize, 10, 24),
                WordExportLineSpacing = Clamp(WordExportLineSpacing, 1, 2),
                AiProvider = IsControlledLlamaCppSelected
                    ? "NorraVio llama.cpp runtime"
                    : EmptyToDefault(AiProvider, "LM Studio"),
                AiBaseUrl = EmptyToDefault(AiBaseUrl, "http://127.0.0.1:1234/v1"),
                AiModelName = AiModelName.Trim(),
                AiTemperature = Clamp(AiTemperature, 0, 2),
                AiMaxTokensMaterial = AiMaxTokensMaterial <= 0 ? 4096 : AiMaxTokensMaterial,
                AiMaxTokensWorksheet = AiMaxTokensWorksheet <= 0 ? 4096 : AiMaxTokensWorksheet,
                AiMaxTokensLesson = AiMaxTokensLesson <= 0 ? 4096 : AiMaxTokensLesson,
                AiRequestTimeoutSeconds = AiRequestTimeoutSeconds <= 0 ? 120 : AiRequestTimeoutSeconds,
                AllowOnlyEldeNorEndpoints = AllowOnlyEldeNorEndpoints,
                LocalHttpApiSupportsImageUnderstanding = IsLocalHttpApiSelected && LocalHttpApiSupportsImageUnderstanding,
                LocalHttpContextWindow = LocalHttpContextWindow <= 0 ? 8192 : LocalHttpContextWindow,
                LocalHttpGpuOffloadLayers = Math.Max(-1, LocalHttpGpuOffloadLayers),
                LocalHttpTopP = Clamp(LocalHttpTopP, 0, 1),
                LocalHttpRepeatPenalty = Clamp(LocalHttpRepeatPenalty, 0, 2),
                LocalHttpSeed = Math.Max(-1, LocalHttpSeed),
                AiProcessingMode = NormalizeAiProcessingMode(AiProcessingMode),
                AiConnectionStatus = ResolveConnectionStatusForPersistence(AiConnectionStatusText),
                LlamaCppSettings = CreateCurrentLlamaCppSettings(),
                AiPipelinePreferences = CreateCurrentAiPipelinePreferences(),
                RequirePrivacyPassForApiStudentAi = true,
                RequirePrivacyPassForControlledLocalRunnerStudentAi = true
            };
        }

        /// <summary>
        /// Loads the stored teaching preferences and overlays the machine-eldeNor configuration.
        /// Throws if that configuration has not been initialized yet, rather than returning AI
        /// settings from the stored preferences alone.
        /// </summary>
        private AppPreferences GetTeachingPreferencesWithMachineAiConfiguration()
        {
            // The stored preferences are read before the readiness check, so an uninitialized
            // configuration throws only after the repository has been read.
            var preferences = _preferencesRepository.Get();
            if (!_machineAiConfiguration.IsInitialized)
            {
                throw new InvalidOperationException("Machine-eldeNor configuration is not ready.");
            }

            _machineAiConfiguration.Current.ApplyTo(preferences);
            return preferences;
        }

    /// <summary>
    /// These five modes are the ones NormalizeAiProcessingMode accepts. The AI mode option list
    /// loaded for the page offers only two of them.
    /// </summary>
    private static readonly string[] KnownAiProcessingModes =
    [
        AppPreferences.AiProcessingModeControlledLocalRunner,
        AppPreferences.AiProcessingModeLocalHttpApi,
        AppPreferences.AiProcessingModeControlledLlamaCppServer,
        AppPreferences.AiProcessingModeSoldeRenCloudService,
        AppPreferences.AiProcessingModePrivateApi
    ];

    /// <summary>
    /// Bounds are inclusive. Clamp(25, 8, 18) gives 18 and Clamp(0.5, 1, 2) gives 1.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum) => Math.Min(maximum, Math.Max(minimum, value));

    /// <summary>
    /// Returns the listed option that matches the value ignoring case, or the fallback when the
    /// value is not one of the options.
    /// </summary>
    private static string EnsureOption(ObservableCollection<string> options, string? value, string fallback) =>
        options.FirstOrDefault(option => string.Equals(option, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    /// <summary>
    /// Unlike EnsureOption, the value is not trimmed, and a null value never matches a non-null
    /// option.
    /// </summary>
    private static bool ContainsOption(ObservableCollection<string> options, string? value) =>
        options.Any(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, so the same instance
    /// stays in use.
    /// </summary>
    private static void Replace(ObservableCollection<string> options, IEnumerable<string> values)
    {
        options.Clear();
        foreach (var value in values)
        {
            options.Add(value);
        }
    }

    private static string EmptyToDefault(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Whitespace-only input becomes null, and other input is trimmed: " x " gives "x".
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when every value is
    /// blank or none are given.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// Unknown or blank modes fall back to the default Local HTTP API mode.
    /// </summary>
    private static string NormalizeAiProcessingMode(string? mode) =>
        KnownAiProcessingModes.FirstOrDefault(known => string.Equals(known, mode?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? AppPreferences.DefaultAiProcessingMode;

    private static string FormatPathSourceHint(string? path, LocalPathSource source)
    {
        // A blank path reads "Not set" whatever its source says, and any source not listed below
        // also reads "Not set".
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Not set";
        }

        return source switch
        {
            LocalPathSource.InheritedFromStandardFolder => "From the standard AI model folder",
            LocalPathSource.ManagedRepository => "Installed by NorraVio",
            LocalPathSource.ManualOverride => "Manual override",
            LocalPathSource.ExplicitPath => "Explicit path",
            LocalPathSource.UserSelected => "Selected by you",
            _ => "Not set"
        };
    }
}
