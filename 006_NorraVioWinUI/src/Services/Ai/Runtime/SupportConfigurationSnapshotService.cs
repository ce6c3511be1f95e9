using System.Text.Json;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class SupportConfigurationSnapshotService : ISupportConfigurationSnapshotService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppPreferencesRepository _preferencesRepository;
    private readonly IMachineAiConfigurationService _machineAiConfiguration;
    private readonly ILocalHardwareSummaryService _hardwareSummaryService;
    private readonly IAiAssetStateService _assetStateService;
    private readonly IStandardAssetDownloadService _standardAssetDownloadService;
    private readonly IProductCapabilityRegistry _capabilityRegistry;
    private readonly IStudentDataVault _studentDataVault;
    private readonly IStudentVaultTransferService _studentVaultTransfer;
    private readonly IApplicationBootstrapStore _bootstrapStore;
    private readonly ITeachingDataProfileService _teachingDataProfiles;
    private readonly IEntitlementService _entitlementService;

    public SupportConfigurationSnapshotService(AppPreferencesRepository preferencesRepository, IMachineAiConfigurationService machineAiConfiguration, ILocalHardwareSummaryService hardwareSummaryService, IAiAssetStateService assetStateService, IStandardAssetDownloadService standardAssetDownloadService, IProductCapabilityRegistry capabilityRegistry, IStudentDataVault studentDataVault, IStudentVaultTransferService studentVaultTransfer, IApplicationBootstrapStore bootstrapStore, ITeachingDataProfileService teachingDataProfiles, IEntitlementService entitlementService)
    {
        _preferencesRepository = preferencesRepository;
        _machineAiConfiguration = machineAiConfiguration;
        _hardwareSummaryService = hardwareSummaryService;
        _assetStateService = assetStateService;
        _standardAssetDownloadService = standardAssetDownloadService;
        _capabilityRegistry = capabilityRegistry;
        _studentDataVault = studentDataVault;
        _studentVaultTransfer = studentVaultTransfer;
        _bootstrapStore = bootstrapStore;
        _teachingDataProfiles = teachingDataProfiles;
        _entitlementService = entitlementService;
    }

    public async Task<SupportConfigurationSnapshot> BuildSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var preferences = _machineAiConfiguration.IsInitialized
            ? _machineAiConfiguration.Current.CreateRuntimeProjection()
            : _preferencesRepository.Get();
        var settings = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        var supportFolderPath = await GetSupportFolderPathAsync();
        var hardware = await TryGetHardwareSummaryAsync(cancellationToken);
        var assets = await TryGetAssetStatesAsync(cancellationToken);
        var modelCounts = CountModelLibrary(settings.ModelFolder);
        var vault = _studentDataVault.GetStatus();
        var vaultTransfer = _studentVaultTransfer.GetStatus();
        var machine = _machineAiConfiguration.IsInitialized ? _machineAiConfiguration.Current.Runtime : new MachineAiRuntimeConfiguration();
        var entitlement = await TryGetEntitlementAsync(cancellationToken);
        var bootstrapInitialization = _bootstrapStore.Initialize();
        var dataProfiles = bootstrapInitialization.State == BootstrapState.Ready
            ? _teachingDataProfiles.GetProfiles()
            : Array.Empty<DataProfileDescriptor>();
        var pendingRecoveryCount = bootstrapInitialization.State == BootstrapState.Ready
            ? _bootstrapStore.GetPendingRecoveryEntries().Count
            : 0;
        var applicationUpdateState = bootstrapInitialization.State == BootstrapState.Ready
            ? new[] { "MicrosoftStore", "DirectDownload", "Development" }
                .Select(_bootstrapStore.GetApplicationUpdateState)
                .Where(projection => projection is not null)
                .OrderByDescending(projection => projection!.LastCheckUtc)
                .FirstOrDefault()
            : null;

        return new SupportConfigurationSnapshot
        {
            SchemaVersion = 2,
            CreatedAtUtc = DateTime.UtcNow,
            App = new Dictionary<string, object?>
            {
                ["name"] = "NorraVio",
                ["version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                ["buildConfiguration"] = GetBuildConfiguration(),
                ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ["dotNetVersion"] = Environment.Version.ToString()
            },
            Startup = new Dictionary<string, object?>
            {
                ["bootstrapState"] = bootstrapInitialization.State.ToString(),
                ["bootstrapSchemaVersion"] = bootstrapInitialization.SchemaVersion,
                ["teachingDataProfileCount"] = dataProfiles.Count,
                ["defaultTeachingDataAvailability"] = dataProfiles.FirstOrDefault(profile => profile.IsDefault)?.AvailabilityState.ToString() ?? DataProfileAvailabilityState.Missing.ToString(),
                ["defaultTeachingDataSource"] = dataProfiles.FirstOrDefault(profile => profile.IsDefault)?.SourceKind.ToString() ?? "None",
                ["pendingRecoveryOperationCount"] = pendingRecoveryCount,
                ["entitlementProvider"] = entitlement.Provider,
                ["entitlementFamily"] = entitlement.EntitlementFamily,
                ["entitlementEdition"] = entitlement.Edition.ToString(),
                ["entitlementStatus"] = entitlement.Status.ToString(),
                ["entitlementCampaignOrProgram"] = entitlement.CampaignOrProgramId,
                ["entitlementValidUntilUtc"] = entitlement.ValidUntil?.ToUniversalTime().ToString("O"),
                ["entitlementIssuerFingerprint"] = entitlement.IssuerKeyFingerprint,
                ["entitlementFailureCategory"] = entitlement.SafeFailureCategory,
                ["applicationUpdateState"] = applicationUpdateState?.DownloadState.ToString() ?? ApplicationUpdateState.Idle.ToString()
            },
            Paths = new Dictionary<string, object?>
            {
                ["standardModelFolder"] = settings.ModelFolder,
                ["supportFolder"] = supportFolderPath,
                ["logsFolder"] = settings.LogsFolder
            },
            EldeNor = new Dictionary<string, object?>
            {
                ["authority"] = "MachineStore",
                ["machineConfigurationAvailable"] = _machineAiConfiguration.IsInitialized,
                ["machineConfigurationCode"] = _machineAiConfiguration.InitializationCode,
                ["machineConfigurationVersion"] = _machineAiConfiguration.IsInitialized ? _machineAiConfiguration.Current.ConfigurationVersion : 0,
                ["machineConfigurationSource"] = _machineAiConfiguration.IsInitialized ? _machineAiConfiguration.Current.Source : "Unavailable",
                ["runtime"] = new Dictionary<string, object?>
                {
                    ["mode"] = machine.Mode.ToString(),
                    ["state"] = machine.State.ToString(),
                    ["configuredRuntimePath"] = machine.ConfiguredRuntimePath,
                    ["effectiveRuntimePath"] = machine.EffectiveRuntimePath,
                    ["runningRuntimePath"] = machine.RunningRuntimePath,
                    ["version"] = machine.Version,
                    ["backend"] = machine.Backend.ToString(),
                    ["detectedDevices"] = machine.DetectedDevices,
                    ["lastValidatedAtUtc"] = machine.LastValidatedAtUtc?.ToString("O") ?? "",
                    ["lastSuccessfulHealthCheckUtc"] = machine.LastSuccessfulHealthCheckUtc?.ToString("O") ?? "",
                    ["lastErrorCategory"] = machine.LastErrorCategory,
                    ["lastError"] = machine.LastError
                },
                ["text"] = BuildTextSnapshot(preferences, settings, hardware),
                ["vision"] = BuildVisionSnapshot(settings),
                ["audio"] = BuildAudioSnapshot(settings),
                ["pathSources"] = new Dictionary<string, string>
                {
                    ["llamaServer"] = settings.ExecutablePathSource.ToString(),
                    ["lightModel"] = settings.LightModelPathSource.ToString(),
                    ["defaultModel"] = settings.DefaultModelPathSource.ToString(),
                    ["performanceModel"] = settings.PerformanceModelPathSource.ToString(),
                    ["visionModel"] = settings.VisionModelPathSource.ToString(),
                    ["visionProjector"] = settings.MmprojPathSource.ToString(),
                    ["whisperExecutable"] = settings.WhisperExecutablePathSource.ToString(),
                    ["whisperModel"] = settings.WhisperModelPathSource.ToString()
                }
            },
            ModelLibrary = new Dictionary<string, object?>
            {
                ["expectedFolders"] = new Dictionary<string, bool>
                {
                    ["llm"] = Directory.Exists(Path.Combine(settings.ModelFolder, "llm")),
                    ["vision"] = Directory.Exists(Path.Combine(settings.ModelFolder, "vision")),
                    ["speechWhisper"] = Directory.Exists(Path.Combine(settings.ModelFolder, "speech", "whisper")),
                    ["downloads"] = Directory.Exists(Path.Combine(settings.ModelFolder, "downloads")),
                    ["manifests"] = Directory.Exists(Path.Combine(settings.ModelFolder, "manifests"))
                },
                ["detectedFiles"] = new Dictionary<string, int>
                {
                    ["textModels"] = modelCounts.TextModels,
                    ["visionModels"] = modelCounts.VisionModels,
                    ["visionProjectors"] = modelCounts.VisionProjectors,
                    ["whisperModels"] = modelCounts.WhisperModels
                },
                ["configuredFilesOutsideModelFolder"] = ConfiguredFiles(settings)
                    .Where(path => File.Exists(path) && !IsUnderFolder(path, settings.ModelFolder))
                    .Select(Path.GetFileName)
                    .ToArray(),
                ["missingConfiguredFiles"] = ConfiguredFiles(settings)
                    .Where(path => !string.IsNullOrWhiteSpace(path) && !File.Exists(path))
                    .Select(Path.GetFileName)
                    .ToArray()
            },
            StandardAssets = BuildStandardAssetsSnapshot(settings, assets),
            Hardware = BuildHardwareSnapshot(hardware, settings),
            InstallationManager = new Dictionary<string, object?>
            {
                ["manifestLoaded"] = true,
                ["enabledPackageCount"] = assets.Count(asset => asset.DownloadAvailable),
                ["downloadImplementationEnabled"] = true,
                ["downloadsImplemented"] = true,
                ["remoteManifestsImplemented"] = false,
                ["lastInstallAttemptUtc"] = _standardAssetDownloadService.LastInstallAttemptUtc?.ToString("O") ?? "",
                ["lastInstallResult"] = _standardAssetDownloadService.LastInstallResult,
                ["assets"] = assets.Select(asset => new Dictionary<string, object?>
                {
                    ["module"] = asset.ModuleKind.ToString(),
                    ["asset"] = asset.DisplayName,
                    ["state"] = asset.LocalState.ToString(),
                    ["pathSource"] = asset.PathSource,
                    ["expectedRelativeFolder"] = asset.ExpectedRelativeFolder,
                    ["downloadAvailable"] = asset.DownloadAvailable,
                    ["manifestPackageId"] = asset.DownloadPackageId,
                    ["manifestValidationStatus"] = asset.ManifestValidationStatus,
                    ["targetRelativePath"] = asset.TargetRelativePath,
                    ["download"] = asset.DownloadAvailable ? "AvailableFromApprovedManifest" : "NotAvailableInThisBuild"
                }).ToArray()
            },
            CapabilityMatrix = _capabilityRegistry.GetAll()
                .ToDictionary(capability => capability.Id.ToString(), capability => (object?)new Dictionary<string, object?>
                {
                    ["displayName"] = capability.DisplayName,
                    ["kind"] = capability.Kind.ToString(),
                    ["exposure"] = capability.Exposure.ToString(),
                    ["maturity"] = capability.LevelLabel,
                    ["level"] = capability.LevelLabel,
                    ["canStart"] = capability.CanStart,
                    ["requiresWarning"] = capability.RequiresWarning,
                    ["prerequisites"] = capability.Prerequisites,
                    ["limitation"] = capability.Limitation
                }, StringComparer.Ordinal),
            PrivacyAndSafety = new Dictionary<string, object?>
            {
                ["protectedEvaluationPrivacyPassRequired"] = preferences.RequirePrivacyPassForApiStudentAi || preferences.RequirePrivacyPassForControlledLocalRunnerStudentAi,
                ["protectedEvaluationOcrEnabled"] = false,
                ["studentAudioEnabled"] = false,
                ["encryptedStudentStorageAvailable"] = vault.Available,
                ["encryptedStudentStorageScheme"] = vault.EncryptionScheme,
                ["encryptedStudentPayloadCount"] = vault.StoredPayloadCount,
                ["encryptedStudentStorageBackupScope"] = vault.BackupScope,
                ["studentVaultTransferSchemaVersion"] = "1.0",
                ["studentVaultTransferLastResult"] = vaultTransfer.LastResult,
                ["studentVaultTransferLastOperationUtc"] = vaultTransfer.LastOperationUtc,
                ["studentVaultLogicalSafeShortHash"] = vaultTransfer.LogicalVaultShortId,
                ["studentVaultActivationJournalState"] = vaultTransfer.ActivationJournalState,
                ["studentVaultStagingPresent"] = vaultTransfer.StagingPresent,
                ["studentVaultRollbackPresent"] = vaultTransfer.RollbackPresent,
                ["teacherContextTextReviewWorkflow"] = "GeneratedNeedsReview is labeled review-required when used as teacher context; Accepted and EditedAccepted are teacher-reviewed; Rejected is blocked.",
                ["cloudProviderConfigured"] = string.Equals(preferences.AiProcessingMode, "SoldeRenCloudService", StringComparison.OrdinalIgnoreCase) || string.Equals(preferences.AiProcessingMode, "PrivateApi", StringComparison.OrdinalIgnoreCase)
            },
            Diagnostics = new Dictionary<string, object?>
            {
                ["lastRuntimeError"] = machine.LastError,
                ["lastRuntimeErrorCategory"] = machine.LastErrorCategory,
                ["lastAudioVerificationError"] = "",
                ["lastVisionPairingWarning"] = VisionPairingWarning(settings),
                ["lastModelScanError"] = ""
            }
        };
    }

    private async Task<EntitlementSnapshot> TryGetEntitlementAsync(CancellationToken cancellationToken)
    {
        try { return await _entitlementService.EvaluateAsync(cancellationToken); }
        catch { return new EntitlementSnapshot { Provider = "Unavailable", Edition = EntitlementEdition.Free, Status = EntitlementStatus.Invalid, SafeFailureCategory = "EntitlementEvaluationUnavailable" }; }
    }

    public async Task<string> WriteSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await BuildSnapshotAsync(cancellationToken);
        var path = await GetSupportConfigPathAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(snapshot, JsonOptions), cancellationToken);
        return path;
    }

    public Task<string> GetSupportConfigPathAsync()
    {
        return Task.FromResult(Path.Combine(ApplicationDataPaths.SupportDirectory, "solderen-support-config.json"));
    }

    public Task<string> GetSupportFolderPathAsync()
    {
        return Task.FromResult(ApplicationDataPaths.SupportDirectory);
    }

    public async Task<string> CopySnapshotToClipboardAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await BuildSnapshotAsync(cancellationToken);
        return JsonSerializer.Serialize(snapshot, JsonOptions);
    }

    private static Dictionary<string, object?> BuildTextSnapshot(AppPreferences preferences, LlamaCppSettings settings, LocalHardwareSummary? hardware)
    {
        return new Dictionary<string, object?>
        {
            ["provider"] = preferences.AiProcessingMode,
            ["displayProvider"] = string.Equals(preferences.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase) ? "NorraVio local" : "LM Studio / Local HTTP API",
            ["configured"] = File.Exists(settings.ExecutablePath) && File.Exists(settings.DefaultModelPath),
            ["verified"] = false,
            ["llamaServer"] = FileSnapshot(settings.ExecutablePath, includePath: true),
            ["models"] = new Dictionary<string, object?>
            {
                ["light"] = FileSnapshot(settings.LightModelPath, includePath: true),
                ["default"] = FileSnapshot(settings.DefaultModelPath, includePath: true),
                ["performance"] = FileSnapshot(settings.PerformanceModelPath, includePath: true)
            },
            ["selectedDeviceId"] = settings.SelectedDeviceId,
            ["selectedDeviceName"] = hardware?.Gpus.FirstOrDefault(gpu => string.Equals(gpu.DeviceId, settings.SelectedDeviceId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? "",
            ["modelSelectionMode"] = settings.ModelSelectionMode
        };
    }

    private static Dictionary<string, object?> BuildVisionSnapshot(LlamaCppSettings settings)
    {
        return new Dictionary<string, object?>
        {
            ["configured"] = File.Exists(settings.VisionModelPath) && File.Exists(settings.MmprojPath),
            ["modelFileName"] = Path.GetFileName(settings.VisionModelPath),
            ["modelExists"] = File.Exists(settings.VisionModelPath),
            ["projectorFileName"] = Path.GetFileName(settings.MmprojPath),
            ["projectorExists"] = File.Exists(settings.MmprojPath),
            ["pairingState"] = EldeNorAutoConfigurator.PairingState(settings.VisionModelPath, settings.MmprojPath),
            ["descriptionPreset"] = settings.DefaultImageDescriptionVisionProfileId,
            ["ocrPreset"] = settings.DefaultOcrVisionProfileId,
            ["ocrQualityVerified"] = false
        };
    }

    private static Dictionary<string, object?> BuildAudioSnapshot(LlamaCppSettings settings)
    {
        return new Dictionary<string, object?>
        {
            ["backend"] = settings.AudioBackend,
            ["configured"] = File.Exists(settings.WhisperExecutablePath) && File.Exists(settings.WhisperModelPath),
            ["verifiedLocally"] = false,
            ["verificationState"] = "NotVerified",
            ["whisperExecutableFileName"] = Path.GetFileName(settings.WhisperExecutablePath),
            ["whisperExecutableExists"] = File.Exists(settings.WhisperExecutablePath),
            ["whisperModelFileName"] = Path.GetFileName(settings.WhisperModelPath),
            ["whisperModelExists"] = File.Exists(settings.WhisperModelPath),
            ["language"] = settings.AudioDefaultLanguage,
            ["translateToEnglish"] = settings.WhisperTranslateToEnglish,
            ["threads"] = settings.WhisperThreads,
            ["gpuMode"] = settings.WhisperGpuMode,
            ["verifiedProbeVariant"] = ""
        };
    }

    private static Dictionary<string, object?> BuildStandardAssetsSnapshot(LlamaCppSettings settings, IReadOnlyList<AiAssetState> assets)
    {
        return assets.Where(asset => !string.IsNullOrWhiteSpace(asset.ExpectedRelativeFolder) && asset.AssetKind is AiAssetKind.TextModel or AiAssetKind.VisionModel or AiAssetKind.VisionProjector or AiAssetKind.WhisperModel or AiAssetKind.RuntimeBinary)
            .ToDictionary(
                asset => ToCamelCase(asset.AssetId),
                asset => (object?)new Dictionary<string, object?>
                {
                    ["state"] = ToSupportAssetStatus(asset.LocalState),
                    ["pathSource"] = asset.PathSource,
                    ["configuredFileName"] = asset.ConfiguredFileName,
                    ["exists"] = asset.Exists,
                    ["expectedRelativeFolder"] = asset.ExpectedRelativeFolder,
                    ["fileNamePattern"] = asset.FileNamePattern,
                    ["downloadAvailable"] = asset.DownloadAvailable,
                    ["manifestPackageId"] = asset.DownloadPackageId,
                    ["lastInstallState"] = "",
                    ["targetRelativePath"] = asset.TargetRelativePath,
                    ["downloadManifestStatus"] = asset.DownloadAvailable ? "ApprovedEnabled" : "NotAvailableInThisBuild",
                    ["checksumVerified"] = asset.ChecksumVerified
                }, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, object?> BuildHardwareSnapshot(LocalHardwareSummary? hardware, LlamaCppSettings settings)
    {
        if (hardware is null)
        {
            return new Dictionary<string, object?>
            {
                ["lastHardwareCheckUtc"] = "",
                ["detectedDevices"] = Array.Empty<object>(),
                ["recommendation"] = new Dictionary<string, object?>()
            };
        }

        return new Dictionary<string, object?>
        {
            ["lastHardwareCheckUtc"] = DateTime.UtcNow.ToString("O"),
            ["detectedDevices"] = hardware.Gpus.Select(gpu => new Dictionary<string, object?>
            {
                ["deviceId"] = gpu.DeviceId,
                ["name"] = gpu.DisplayName,
                ["class"] = gpu.DeviceClass.ToString()
            }).ToArray(),
            ["capabilityProfile"] = new Dictionary<string, object?>
            {
                ["class"] = hardware.CapabilityProfile.ClassId,
                ["evidenceSource"] = hardware.CapabilityProfile.EvidenceSource,
                ["recommendedContextSize"] = hardware.CapabilityProfile.RecommendedContextSize
            },
            ["recommendation"] = new Dictionary<string, object?>
            {
                ["deviceId"] = hardware.Recommendation.RecommendedDeviceId,
                ["name"] = hardware.Recommendation.RecommendedDeviceName,
                ["reason"] = hardware.Recommendation.Reason,
                ["applied"] = !string.IsNullOrWhiteSpace(hardware.Recommendation.RecommendedDeviceId)
                    && string.Equals(settings.SelectedDeviceId, hardware.Recommendation.RecommendedDeviceId, StringComparison.OrdinalIgnoreCase)
            }
        };
    }

    private static Dictionary<string, object?> FileSnapshot(string path, bool includePath)
    {
        return new Dictionary<string, object?>
        {
            ["configured"] = !string.IsNullOrWhiteSpace(path),
            ["exists"] = File.Exists(path),
            ["fileName"] = Path.GetFileName(path),
            ["path"] = includePath ? path : ""
        };
    }

    private async Task<LocalHardwareSummary?> TryGetHardwareSummaryAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _hardwareSummaryService.GetSummaryAsync(cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<AiAssetState>> TryGetAssetStatesAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _assetStateService.GetAssetStatesAsync(cancellationToken);
        }
        catch (Exception)
        {
            return Array.Empty<AiAssetState>();
        }
    }

    private static (int TextModels, int VisionModels, int VisionProjectors, int WhisperModels) CountModelLibrary(string root)
    {
        return (
            CountFiles(Path.Combine(root, "llm"), path => path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)),
            CountFiles(Path.Combine(root, "vision"), path => path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && !LooksLikeProjector(path)),
            CountFiles(Path.Combine(root, "vision"), LooksLikeProjector),
            CountFiles(Path.Combine(root, "speech", "whisper"), path => path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)));
    }

    private static int CountFiles(string folder, Func<string, bool> predicate)
    {
        try
        {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Count(predicate) : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static IEnumerable<string> ConfiguredFiles(LlamaCppSettings settings)
    {
        yield return settings.ExecutablePath;
        yield return settings.LightModelPath;
        yield return settings.DefaultModelPath;
        yield return settings.PerformanceModelPath;
        yield return settings.VisionModelPath;
        yield return settings.MmprojPath;
        yield return settings.WhisperExecutablePath;
        yield return settings.WhisperModelPath;
    }

    private static bool IsUnderFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(path);
        var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeProjector(string path)
    {
        var name = Path.GetFileName(path);
        return name.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || name.Contains("projector", StringComparison.OrdinalIgnoreCase);
    }

    private static string VisionPairingWarning(LlamaCppSettings settings)
    {
        var pairing = EldeNorAutoConfigurator.PairingState(settings.VisionModelPath, settings.MmprojPath);
        return pairing is "Mismatch" or "Uncertain" ? pairing : "";
    }

    private static string GetBuildConfiguration()
    {
#if DEBUG
        return "Debug";
#else
        return "Release";
#endif
    }

    private static string ToSupportAssetStatus(AiAssetLocalState state)
    {
        return state is AiAssetLocalState.Configured or AiAssetLocalState.VerifiedWhereApplicable or AiAssetLocalState.PresentUnconfigured
            ? "Installed"
            : state == AiAssetLocalState.PlannedUnavailable ? "NotAvailable" : "Missing";
    }

    private static string ToCamelCase(string value)
    {
        var parts = (value ?? string.Empty).Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        return string.Concat(parts.Select((part, index) =>
            index == 0
                ? part.ToLowerInvariant()
                : char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
    }
}
