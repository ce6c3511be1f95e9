/*
 * Exposes bindable settings for the AI provider, database storage location, local and cloud
 * backups, the Student Vault export reminder, and llama.cpp runtime and model paths. Setters store
 * through SetProperty and, only when the value actually changes, raise notifications for the
 * computed properties that read it. Backup and relocation work runs on the thread pool through
 * Task.Run and resumes on the captured context with ConfigureAwait(true), so the bound properties
 * are updated there afterwards. After persisted backup settings change, RefreshBackupSettings
 * reloads them into the bindable fields and recomputes the cloud destination status.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
	public int AiMaxTokensWorksheet { get => _aiMaxTokensWorksheet; set => SetProperty(ref _aiMaxTokensWorksheet, value); }
	public int AiMaxTokensLesson { get => _aiMaxTokensLesson; set => SetProperty(ref _aiMaxTokensLesson, value); }
	public int AiRequestTimeoutSeconds { get => _aiRequestTimeoutSeconds; set => SetProperty(ref _aiRequestTimeoutSeconds, value); }
	public bool AllowOnlyEldeNorEndpoints { get => _allowOnlyEldeNorEndpoints; set => SetProperty(ref _allowOnlyEldeNorEndpoints, value); }
	/// <summary>
	/// ImageUnderstandingStatusText reads this flag, so it is re-announced whenever the flag
	/// changes.
	/// </summary>
	public bool LocalHttpApiSupportsImageUnderstanding { get => _localHttpApiSupportsImageUnderstanding; set { if (SetProperty(ref _localHttpApiSupportsImageUnderstanding, value)) RaisePropertyChanged(nameof(ImageUnderstandingStatusText)); } }
	/// <summary>
	/// Zero or negative input is replaced by 8192 before storing. For example, 0 and -1 both become
	/// 8192, while 4096 is kept.
	/// </summary>
	public int LocalHttpContextWindow { get => _localHttpContextWindow; set => SetProperty(ref _localHttpContextWindow, value <= 0 ? 8192 : value); }
	/// <summary>
	/// Values below -1 are raised to -1. For example, -5 is stored as -1, and 0 stays 0.
	/// </summary>
	public int LocalHttpGpuOffloadLayers { get => _localHttpGpuOffloadLayers; set => SetProperty(ref _localHttpGpuOffloadLayers, Math.Max(-1, value)); }
	/// <summary>
	/// Input passes through Clamp with the range 0.0 to 1.0 before it is stored.
	/// </summary>
	public double LocalHttpTopP { get => _localHttpTopP; set => SetProperty(ref _localHttpTopP, Clamp(value, 0.0, 1.0)); }
	/// <summary>
	/// Input passes through Clamp with the range 0.0 to 2.0 before it is stored.
	/// </summary>
	public double LocalHttpRepeatPenalty { get => _localHttpRepeatPenalty; set => SetProperty(ref _localHttpRepeatPenalty, Clamp(value, 0.0, 2.0)); }
	/// <summary>
	/// Like the GPU offload setting, the seed has a floor of -1, so -7 is stored as -1.
	/// </summary>
	public int LocalHttpSeed { get => _localHttpSeed; set => SetProperty(ref _localHttpSeed, Math.Max(-1, value)); }

	public string AiProcessingMode
	{
		get => _aiProcessingMode;
		set
		{
			// The value is normalized before comparison, so input that normalizes to the stored
			// mode raises no notifications. When it does change, every property derived from the
			// mode is re-announced.
			if (SetProperty(ref _aiProcessingMode, NormalizeAiProcessingMode(value)))
			{
				RaisePropertyChanged(nameof(AiProcessingModeDisplayText));
				RaisePropertyChanged(nameof(IsLocalHttpApiSelected));
				RaisePropertyChanged(nameof(IsControlledLlamaCppSelected));
				RaisePropertyChanged(nameof(LocalHttpApiSettingsVisibility));
				RaisePropertyChanged(nameof(ControlledLlamaCppSettingsVisibility));
				RaisePropertyChanged(nameof(LlmConcreteProviderDisplayName));
				RaisePropertyChanged(nameof(ImageUnderstandingStatusText));
			}
		}
	}

	/// <summary>
	/// Any mode not listed, including "LocalHttpApi", falls to the LM Studio label.
	/// </summary>
	public string AiProcessingModeDisplayText => AiProcessingMode switch
	{
		"SoldeRenCloudService" => "NorraVio Cloud Service",
		"ControlledLlamaCppServer" => "NorraVio llama.cpp runtime",
		"PrivateApi" => "Private API",
		"ControlledLocalRunner" => "Controlled Local Runner",
		_ => "Local HTTP API: LM Studio"
	};

	/// <summary>
	/// This is an exact ordinal string match. It depends on the setter having normalized the stored
	/// mode.
	/// </summary>
	public bool IsLocalHttpApiSelected => AiProcessingMode == "LocalHttpApi";

	public bool IsControlledLlamaCppSelected => AiProcessingMode == "ControlledLlamaCppServer";

	/// <summary>
	/// The two Visibility properties let the view show only the settings panel for the selected
	/// provider.
	/// </summary>
	public Visibility LocalHttpApiSettingsVisibility => IsLocalHttpApiSelected ? Visibility.Visible : Visibility.Collapsed;
	public Visibility ControlledLlamaCppSettingsVisibility => IsControlledLlamaCppSelected ? Visibility.Visible : Visibility.Collapsed;

	public string LlmConcreteProviderDisplayName =>
		ToLlmConcreteProviderDisplayName(AiProcessingMode);

	/// <summary>
	/// &amp;&amp; binds tighter than ||, so either pairing is enough. A local HTTP API with image
	/// support qualifies, and so does llama.cpp with its vision capability available.
	/// </summary>
	public string ImageUnderstandingStatusText =>
		IsLocalHttpApiSelected && LocalHttpApiSupportsImageUnderstanding
		|| IsControlledLlamaCppSelected && LlamaCppImageUnderstandingAvailable
			? "Image understanding: Available"
			: "Image understanding: Not available for current provider/model";
	public bool RequirePrivacyPassForApiStudentAi => true;
	private bool _isTestingAiConnection;
	public bool IsTestingAiConnection
	{
		get => _isTestingAiConnection;
		// Both command-availability flags are the negation of this one, so both are re-announced
		// together.
		set { if (SetProperty(ref _isTestingAiConnection, value)) { RaisePropertyChanged(nameof(CanTestAiConnection)); RaisePropertyChanged(nameof(RuntimeCommandsAvailable)); } }
	}
	public bool CanTestAiConnection => !IsTestingAiConnection;
	public bool RuntimeCommandsAvailable => !IsTestingAiConnection;
	public string AiConnectionStatusText { get => _aiConnectionStatusText; set => SetProperty(ref _aiConnectionStatusText, value); }
	public string SelectedAvailableAiModel { get => _selectedAvailableAiModel; set => SetProperty(ref _selectedAvailableAiModel, value); }
	public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
	public string DatabasePath
	{
		get => _databasePath;
		set { if (SetProperty(ref _databasePath, value)) RaisePropertyChanged(nameof(DatabasePathDisplay)); }
	}
	/// <summary>
	/// Shows DatabasePath shortened by StorageUxText.EllipsizePath with a limit of 58.
	/// </summary>
	public string DatabasePathDisplay => StorageUxText.EllipsizePath(DatabasePath, 58);
	public string DatabaseLocation
	{
		get => _databaseLocation;
		private set => SetProperty(ref _databaseLocation, value);
	}
	public string DatabaseStorageScope { get => _databaseStorageScope; set { if (SetProperty(ref _databaseStorageScope, value)) RaisePropertyChanged(nameof(StorageScopeHelperText)); } }
	/// <summary>
	/// Any scope text other than the two listed, including empty, gets the per-account description.
	/// </summary>
	public string StorageScopeHelperText => DatabaseStorageScope switch
	{
		"All users on this computer" => "Stored in a shared NorraVio location for users on this computer.",
		"Custom location" => "Stored in the folder you selected.",
		_ => "Stored for your Windows account only."
	};
	/// <summary>
	/// The setter is private. In this code only RelocateDatabaseAsync changes it, and
	/// CanRelocateDatabase is re-announced with it.
	/// </summary>
	public bool IsDatabaseRelocating { get => _isDatabaseRelocating; private set { if (SetProperty(ref _isDatabaseRelocating, value)) RaisePropertyChanged(nameof(CanRelocateDatabase)); } }
	public bool CanRelocateDatabase => !IsDatabaseRelocating;
	public bool AutomaticLocalBackupEnabled { get => _automaticLocalBackupEnabled; set => SetProperty(ref _automaticLocalBackupEnabled, value); }
	public string BackupRepositoryPath
	{
		get => _backupRepositoryPath;
		private set { if (SetProperty(ref _backupRepositoryPath, value)) RaisePropertyChanged(nameof(BackupRepositoryPathDisplay)); }
	}
	public string BackupRepositoryPathDisplay => StorageUxText.EllipsizePath(BackupRepositoryPath, 58);
	public bool CloudBackupEnabled { get => _cloudBackupEnabled; private set => SetProperty(ref _cloudBackupEnabled, value); }
	public string CloudBackupProvider { get => _cloudBackupProvider; private set => SetProperty(ref _cloudBackupProvider, value); }
	public string SelectedCloudBackupProvider
	{
		get => _selectedCloudBackupProvider;
		set
		{
			// If the selection did not change, this returns early: pending state is left as is and
			// no folder refresh happens.
			if (!SetProperty(ref _selectedCloudBackupProvider, value)) return;
			// Configuration is pending while the selected display name differs ordinally from the
			// persisted provider name. For example, selecting "Dropbox" while "Google Drive" is
			// saved sets it to true.
			CloudConfigurationPending = !string.Equals(value, CloudBackupProvider, StringComparison.Ordinal);
			RefreshDetectedCloudFolders();
		}
	}
	public bool CloudConfigurationPending { get => _cloudConfigurationPending; private set => SetProperty(ref _cloudConfigurationPending, value); }
	public string CloudDestinationStatus { get => _cloudDestinationStatus; private set => SetProperty(ref _cloudDestinationStatus, value); }
	public string CloudBackupFolder
	{
		get => _cloudBackupFolder;
		private set { if (SetProperty(ref _cloudBackupFolder, value)) RaisePropertyChanged(nameof(CloudBackupFolderDisplay)); }
	}
	public string CloudBackupFolderDisplay => StorageUxText.EllipsizePath(CloudBackupFolder, 58);
	public string LastDatabaseBackupText { get => _lastDatabaseBackupText; private set => SetProperty(ref _lastDatabaseBackupText, value); }
	public string LastCloudBackupText { get => _lastCloudBackupText; private set => SetProperty(ref _lastCloudBackupText, value); }
	public string LastProtectedExportText { get => _lastProtectedExportText; private set => SetProperty(ref _lastProtectedExportText, value); }
	public string VaultBackupReminderText { get => _vaultBackupReminderText; private set => SetProperty(ref _vaultBackupReminderText, value); }
	/// <summary>
	/// Every call runs a fresh discovery rather than returning a cached list.
	/// </summary>
	public IReadOnlyList<CloudSyncProviderRoot> DiscoverCloudFolders() => _cloudDiscovery.Discover();
	/// <summary>
	/// Populates the first-class folder selector. Manual or custom destinations remain available.
	/// </summary>
	public void RefreshDetectedCloudFolders()
	{
		// The list is cleared first, so an unrecognized or "Off" selection leaves it empty.
		DetectedCloudFolders.Clear();
		var provider = ToCloudProvider(SelectedCloudBackupProvider);
		if (provider == CloudBackupProviderType.None) return;
		// Each call runs discovery again and keeps only roots whose provider type matches the
		// selection.
		foreach (var item in _cloudDiscovery.Discover().Where(item => item.ProviderType == provider))
			DetectedCloudFolders.Add(item);
	}
	public void RefreshCloudDestinationStatus()
	{
		// Checks run in order: disabled, then missing path or the "Not configured" placeholder
		// that RefreshBackupSettings writes, and only then a disk probe.
		if (!CloudBackupEnabled)
		{
			CloudDestinationStatus = "Off";
			return;
		}
		if (string.IsNullOrWhiteSpace(CloudBackupFolder) || CloudBackupFolder == "Not configured")
		{
			CloudDestinationStatus = "Not configured";
			return;
		}
		try
		{
			// Directory.Exists reports on the folder. Access and I/O exceptions are turned into
			// status text instead of being thrown.
			CloudDestinationStatus = System.IO.Directory.Exists(CloudBackupFolder) ? "Available" : "Destination unavailable";
		}
		catch (UnauthorizedAccessException) { CloudDestinationStatus = "Permission needed"; }
		catch (System.IO.IOException) { CloudDestinationStatus = "Destination unavailable"; }
	}
	public async System.Threading.Tasks.Task BackUpNowAsync()
	{
		var profile = _teachingDataProfiles.GetDefaultProfile();
		// Without a default profile there is nothing to back up, so only the status text is set.
		if (profile is null) { StatusText = "No teaching database profile is available."; return; }
		// Only I/O, access, invalid-data and invalid-operation exceptions are caught and shown as
		// StatusText. Any other exception reaches the caller.
		try
		{
			StatusText = "Creating backup…";
			// The backup runs off the calling thread. ConfigureAwait(true) brings execution back
			// to the captured context before the bound properties are set.
			var result = await System.Threading.Tasks.Task.Run(() => _cloudBackups.BackUpNow(profile)).ConfigureAwait(true);
			// Cases: local success with a failed cloud copy gives the retry notice; local and
			// cloud success gives the plain success text; a local failure shows SafeMessage
			// whatever the cloud result.
			StatusText = result.LocalBackupSucceeded && !result.CloudCopySucceeded
				? "Local backup created. Cloud copy could not be prepared and will be retried."
				: result.LocalBackupSucceeded ? "Backup created successfully." : result.SafeMessage;
			// Reloads the persisted settings so the timestamps and paths reflect the new backup.
			RefreshBackupSettings();
			RefreshCloudDestinationStatus();
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or InvalidOperationException)
		{ StatusText = ex.Message; }
	}
	public void SaveBackupSettings(string repositoryPath, string? synchronizedRoot = null)
	{
		// The provider type comes from the display name currently selected, not from the saved
		// provider.
		var provider = ToCloudProvider(SelectedCloudBackupProvider);
		// Cloud backup is enabled only when a provider is selected and a non-blank root is given.
		// For example, "Dropbox" with a null root is saved with Dropbox as the type but disabled.
		// Both last-success timestamps are copied from the current settings so saving does not
		// clear them.
		_cloudBackups.SaveSettings(new BackupSettingsProjection
		{ AutomaticLocalBackupEnabled = AutomaticLocalBackupEnabled, LocalBackupRepositoryPath = repositoryPath,
		  CloudBackupEnabled = provider != CloudBackupProviderType.None && !string.IsNullOrWhiteSpace(synchronizedRoot), CloudProviderType = provider, CloudDestinationPath = synchronizedRoot,
		  LastSuccessfulLocalBackupUtc = _cloudBackups.GetSettings().LastSuccessfulLocalBackupUtc, LastSuccessfulCloudCopyUtc = _cloudBackups.GetSettings().LastSuccessfulCloudCopyUtc }, true);
		// Reload from the persisted settings, which also resets SelectedCloudBackupProvider and
		// the pending flag to the saved state.
		RefreshBackupSettings();
		RefreshCloudDestinationStatus();
	}
	public string GetBackupsFolder()
	{
		// The folder is created on demand so that "Open Folder" works before the first backup.
		System.IO.Directory.CreateDirectory(NorraVio.WinUI.Services.ApplicationDataPaths.BackupsDirectory);
		return NorraVio.WinUI.Services.ApplicationDataPaths.BackupsDirectory;
	}
	public async System.Threading.Tasks.Task CheckForApplicationUpdatesAsync()
	{
		StatusText = "Checking for application updates…";
		try
		{
			// The update service is resolved from App.Services when this method is called, and the
			// check is requested for the "Stable" channel.
			var result = await App.Services!.GetRequiredService<IApplicationUpdateService>().CheckAsync("Stable");
			var available = result.Projection.DownloadState == ApplicationUpdateState.UpdateAvailable;
			// When an update is available, the version follows after a colon, or the sentence just
			// ends with a period if the version is blank. Otherwise SafeMessage is used, falling
			// back to a generic completion text. A UserActionUri, when present, is appended after
			// a space.
			StatusText = (available ? "Application update available" + (string.IsNullOrWhiteSpace(result.Projection.AvailableVersion) ? "." : ": " + result.Projection.AvailableVersion + ".") : result.SafeMessage ?? "The update check completed.")
				+ (result.UserActionUri is null ? string.Empty : " " + result.UserActionUri);
		}
		catch (Exception)
		{
			StatusText = "Application updates could not be checked. Model and runtime setup was not changed.";
		}
	}
	public IReadOnlyList<TeachingDatabaseBackupDescriptor> GetBackupInventory()
	{
		var profile = _teachingDataProfiles.GetDefaultProfile();
		// With no default profile an empty list is returned instead of null.
		return profile is null ? [] : _cloudBackups.GetInventory(profile.LogicalDatabaseId);
	}
	public StudentVaultExportReminderEvaluation EvaluateVaultExportReminder()
	{
		// The evaluation is taken before the refresh. The refresh then evaluates again to set the
		// reminder text.
		var result = _vaultExportReminder.Evaluate();
		RefreshStudentVaultReminder();
		return result;
	}
	public void SnoozeVaultExportReminder()
	{
		// After snoozing, the projection and reminder text are refreshed so the view reflects the
		// new state.
		_vaultExportReminder.Snooze();
		RefreshStudentVaultReminder();
	}
	public void RefreshStudentVaultReminder()
	{
		var projection = _vaultExportReminder.GetProjection();
		// The timestamp is shown in local time with the "g" short date and time format. A null
		// timestamp shows the no-export text.
		LastProtectedExportText = projection.LastSuccessfulStudentVaultExportUtc?.ToLocalTime().ToString("g") ?? "No protected Student Vault backup has been created yet.";
		// The interval text is the default and is replaced only when a fresh evaluation says a
		// reminder is due.
		VaultBackupReminderText = "Every 3 months";
		if (_vaultExportReminder.Evaluate().ShouldRemind)
			VaultBackupReminderText = "Due now — create a protected export.";
	}
	private void RefreshBackupSettings()
	{
		// Settings are read once here and every field below is filled from that snapshot.
		var settings = _cloudBackups.GetSettings();
		AutomaticLocalBackupEnabled = settings.AutomaticLocalBackupEnabled;
		BackupRepositoryPath = settings.LocalBackupRepositoryPath;
		CloudBackupEnabled = settings.CloudBackupEnabled;
		// These display names must match the names ToCloudProvider maps back. Otherwise saving
		// would store None for a renamed provider.
		CloudBackupProvider = settings.CloudProviderType switch
		{
			CloudBackupProviderType.OneDrive => "Microsoft OneDrive",
			CloudBackupProviderType.GoogleDrive => "Google Drive",
			CloudBackupProviderType.Dropbox => "Dropbox",
			CloudBackupProviderType.Nextcloud => "Nextcloud",
			CloudBackupProviderType.CustomSyncedFolder => "Other synchronized folder",
			_ => "Off"
		};
		// Assigning the selection runs its setter, which also refreshes the detected folders when
		// the value changes.
		SelectedCloudBackupProvider = CloudBackupProvider;
		// Set explicitly because the selection setter returns early when the name is unchanged,
		// which would leave an earlier pending flag set.
		CloudConfigurationPending = false;
		// A null destination stores the "Not configured" placeholder that
		// RefreshCloudDestinationStatus recognizes.
		CloudBackupFolder = settings.CloudDestinationPath ?? "Not configured";
		LastDatabaseBackupText = settings.LastSuccessfulLocalBackupUtc?.ToLocalTime().ToString("g") ?? "No database backups have been created yet.";
		LastCloudBackupText = settings.LastSuccessfulCloudCopyUtc?.ToLocalTime().ToString("g") ?? "Not configured";
		RefreshCloudDestinationStatus();
	}
	/// <summary>
	/// This is the inverse of the display-name mapping in RefreshBackupSettings. "Off", null and
	/// unknown names all map to None.
	/// </summary>
	private static CloudBackupProviderType ToCloudProvider(string? provider) => provider switch
	{
		"Microsoft OneDrive" => CloudBackupProviderType.OneDrive,
		"Google Drive" => CloudBackupProviderType.GoogleDrive,
		"Dropbox" => CloudBackupProviderType.Dropbox,
		"Nextcloud" => CloudBackupProviderType.Nextcloud,
		"Other synchronized folder" => CloudBackupProviderType.CustomSyncedFolder,
		_ => CloudBackupProviderType.None
	};
	public async System.Threading.Tasks.Task RelocateDatabaseAsync(TeachingDatabaseStorageScope scope, string? customDirectory = null)
	{
		// The guard stops a second relocation from starting while one is in progress.
		if (IsDatabaseRelocating) return;
		var profile = _teachingDataProfiles.GetDefaultProfile();
		if (profile is null) { StatusText = "No teaching database profile is available."; return; }
		// The flag is raised before the await and lowered in finally, so CanRelocateDatabase is
		// restored even when an exception is thrown.
		IsDatabaseRelocating = true;
		StatusText = "Preparing…";
		try
		{
			// The relocation runs on the thread pool and then resumes on the captured context to
			// update bindings.
			var result = await System.Threading.Tasks.Task.Run(() => _databaseRelocation.Relocate(profile, scope, customDirectory)).ConfigureAwait(true);
			StatusText = result.Success ? "Database moved. NorraVio is now using the new location." : result.SafeMessage;
			// The returned profile is applied whenever it is present, whether or not Success is
			// true.
			if (result.Profile is { } moved)
			{
				DatabasePath = moved.DatabasePath;
				// GetDirectoryName returns null for a root path, and then the full database path
				// is shown instead.
				DatabaseLocation = System.IO.Path.GetDirectoryName(moved.DatabasePath) ?? moved.DatabasePath;
				// The stored scope is converted to the friendly text that StorageScopeHelperText
				// switches on.
				DatabaseStorageScope = TeachingDatabaseLocationPolicy.GetFriendlyScope(moved.StorageScope);
			}
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or InvalidOperationException)
		{ StatusText = ex.Message; }
		finally { IsDatabaseRelocating = false; }
	}
	public bool LlamaCppEnabled { get => _llamaCppEnabled; set => SetProperty(ref _llamaCppEnabled, value); }
	public string LlamaCppRuntimeFolder { get => _llamaCppRuntimeFolder; set => SetProperty(ref _llamaCppRuntimeFolder, value); }
	/// <summary>Optional user override. <see cref="EffectiveRuntimePath" /> is the value used at startup.</summary>
	public string LlamaCppExecutablePath
	{
		get => _llamaCppExecutablePath;
		set
		{
			// The hint, the configured path and the effective path are all derived from this
			// value, so all three are re-announced.
			if (SetProperty(ref _llamaCppExecutablePath, value))
			{
				RaisePropertyChanged(nameof(LlamaCppExecutablePathSourceHint));
				RaisePropertyChanged(nameof(ConfiguredRuntimePath));
				RaisePropertyChanged(nameof(EffectiveRuntimePath));
			}
		}
	}
	public string ManualTextRuntimePath
	{
		get => _manualTextRuntimePath;
		// Either manual path changing calls SetManualTextCandidateState.
		set { if (SetProperty(ref _manualTextRuntimePath, value)) SetManualTextCandidateState(); }
	}
	public string ManualTextModelPath
	{
		get => _manualTextModelPath;
		set { if (SetProperty(ref _manualTextModelPath, value)) SetManualTextCandidateState(); }
	}
	public string? ManualTextVerificationState { get => _manualTextVerificationState; private set => SetProperty(ref _manualTextVerificationState, value); }
	public LocalPathSource LlamaCppExecutablePathSource
	{
		get => _llamaCppExecutablePathSource;
		set { if (SetProperty(ref _llamaCppExecutablePathSource, value)) RaisePropertyChanged(nameof(LlamaCppExecutablePathSourceHint)); }
	}
	public string LlamaCppExecutablePathSourceHint => FormatPathSourceHint(LlamaCppExecutablePath, LlamaCppExecutablePathSource);
	public string ConfiguredRuntimePath => NormalizeSelectedPath(LlamaCppExecutablePath);
	/// <summary>
	/// A manual override uses the normalized configured path. Otherwise the machine configuration's
	/// effective path is used if it is initialized, and an empty string if it is not.
	/// </summary>
	public string EffectiveRuntimePath => LlamaCppExecutablePathSource == LocalPathSource.ManualOverride ? ConfiguredRuntimePath : _machineAiConfiguration.IsInitialized ? _machineAiConfiguration.Current.Runtime.EffectiveRuntimePath : string.Empty;
	/// <summary>
	/// Returns empty until the machine configuration is initialized.
	/// </summary>
	public string RunningRuntimePath => _machineAiConfiguration.IsInitialized ? _machineAiConfiguration.Current.Runtime.RunningRuntimePath : string.Empty;
	/// <summary>
	/// WhisperModelFolderPath depends on this folder, so it is re-announced on change.
	/// </summary>
	public string LlamaCppModelFolder { get => _llamaCppModelFolder; set { if (SetProperty(ref _llamaCppModelFolder, value)) RaisePropertyChanged(nameof(WhisperModelFolderPath)); } }
	/// <summary>Link/import-owned text chat model used for the llama.cpp quick-reply profile.</summary>
	public string LlamaCppLightModelPath
	{
		get => _llamaCppLightModelPath;
		set { if (SetProperty(ref _llamaCppLightModelPath, value)) RaisePropertyChanged(nameof(LlamaCppLightModelPathSourceHint)); }
	}
	public LocalPathSource LlamaCppLightModelPathSource
	{
		get => _llamaCppLightModelPathSource;
		set { if (SetProperty(ref _llamaCppLightModelPathSource, value)) RaisePropertyChanged(nameof(LlamaCppLightModelPathSourceHint)); }
	}
	/// <summary>
	/// Each path has a source hint built by FormatPathSourceHint from the path and its source.
	/// Changing either one re-announces the hint.
	/// </summary>
	public string LlamaCppLightModelPathSourceHint => FormatPathSourceHint(LlamaCppLightModelPath, LlamaCppLightModelPathSource);
	/// <summary>Default text chat model on the Controlled Local Runner path.</summary>
	public string LlamaCppDefaultModelPath
	{
		get => _llamaCppDefaultModelPath;
		set { if (SetProperty(ref _llamaCppDefaultModelPath, value)) RaisePropertyChanged(nameof(LlamaCppDefaultModelPathSourceHint)); }
	}
	public LocalPathSource LlamaCppDefaultModelPathSource
	{
		get => _llamaCppDefaultModelPathSource;
		set { if (SetProperty(ref _llamaCppDefaultModelPathSource, value)) RaisePropertyChanged(nameof(LlamaCppDefaultModelPathSourceHint)); }
	}
	public string LlamaCppDefaultModelPathSourceHint => FormatPathSourceHint(LlamaCppDefaultModelPath, LlamaCppDefaultModelPathSource);
	/// <summary>Optional, explicit text chat GGUF. Never rewrites the default model.</summary>
	public string LlamaCppPerformanceModelPath { get => _llamaCppPerformanceModelPath; set { if (SetProperty(ref _llamaCppPerformanceModelPath, value)) RaisePropertyChanged(nameof(LlamaCppPerformanceModelPathSourceHint)); } }
	public LocalPathSource LlamaCppPerformanceModelPathSource { get => _llamaCppPerformanceModelPathSource; set { if (SetProperty(ref _llamaCppPerformanceModelPathSource, value)) RaisePropertyChanged(nameof(LlamaCppPerformanceModelPathSourceHint)); } }
	public string LlamaCppPerformanceModelPathSourceHint => FormatPathSourceHint(LlamaCppPerformanceModelPath, LlamaCppPerformanceModelPathSource);
	public string LlamaCppVisionModelPath
	{
		get => _llamaCppVisionModelPath;
		// The vision model path feeds both image-understanding status texts, so they are
		// re-announced along with the hint.
		set { if (SetProperty(ref _llamaCppVisionModelPath, value)) { RaisePropertyChanged(nameof(LlamaCppImageUnderstandingStatusText)); RaisePropertyChanged(nameof(ImageUnderstandingStatusText)); RaisePropertyChanged(nameof(LlamaCppVisionModelPathSourceHint)); } }
	}
	public LocalPathSource LlamaCppVisionModelPathSource
	{
		get => _llamaCppVisionModelPathSource;
		set { if (SetProperty(ref _llamaCppVisionModelPathSource, value)) RaisePropertyChanged(nameof(LlamaCppVisionModelPathSourceHint)); }
	}
	public string LlamaCppVisionModelPathSourceHint => FormatPathSourceHint(LlamaCppVisionModelPath, LlamaCppVisionModelPathSource);
	public string LlamaCppMmprojPath
	{
		get => _llamaCppMmprojPath;
		// The mmproj path also affects both image-understanding status texts, so it re-announces
		// them along with its own hint.
		set { if (SetProperty(ref _llamaCppMmprojPath, value)) { RaisePropertyChanged(nameof(LlamaCppImageUnderstandingStatusText)); RaisePropertyChanged(nameof(ImageUnderstandingStatusText)); RaisePropertyChanged(nameof(LlamaCppMmprojPathSourceHint)); } }
	}
	public LocalPathSource LlamaCppMmprojPathSource
	{
		get => _llamaCppMmprojPathSource;
		set { if (SetProperty(ref _llamaCppMmprojPathSource, value)) RaisePropertyChanged(nameof(LlamaCppMmprojPathSourceHint)); }
	}
	public string LlamaCppMmprojPathSourceHint => FormatPathSourceHint(LlamaCppMmprojPath, LlamaCppMmprojPathSource);
	/// <summary>Optional profile for automatic worksheet_image_description after document upload.</summary>
	public string LlamaCppDefaultImageDescriptionVisionProfileId
	{
		// Plain stored value with no normalization or dependent notifications.
		get => _llamaCppDefaultImageDescriptionVisionProfileId;
		set => SetProperty(ref _llamaCppDefaultImageDescriptionVisionProfileId, value);
	}
}
