using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.ModelCatalog;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Verifies the local whisper.cpp speech runtime with one synthetic, silent clip and keeps the
/// result in the machine-local runtime store. A saved verification only counts while the
/// configuration fingerprint (file sizes, write times and speech settings) is unchanged. Nothing
/// here contacts a remote service, and the synthetic transcript is never stored.
/// </summary>
public sealed class LocalAudioRuntimeProbeService : ILocalAudioRuntimeProbeService
{
    public const string RuntimeKind = "WhisperCppCli";
    public const string TaskModality = "Audio";
    public const string ProbeVersion = "synthetic-silence-v1";

    private readonly IMachineAiConfigurationService _configuration;
    private readonly ILocalMachineRuntimeStore _store;
    private readonly IWhisperCppCliAudioRunner _whisperRunner;
    private AudioRuntimeSpeechStatus? _currentSpeechStatus;
    private string _lastFailureFingerprint = string.Empty;
    private string _lastFailureMessage = string.Empty;

    public LocalAudioRuntimeProbeService(
        IMachineAiConfigurationService configuration,
        ILocalMachineRuntimeStore store,
        IWhisperCppCliAudioRunner whisperRunner)
    {
        _configuration = configuration;
        _store = store;
        _whisperRunner = whisperRunner;
    }

    public event EventHandler<AudioRuntimeSpeechStatus>? SpeechStatusChanged;

    /// <summary>
    /// Computed on first read, then replaced on every RaiseStatusChanged.
    /// </summary>
    public AudioRuntimeSpeechStatus CurrentSpeechStatus => _currentSpeechStatus ??= GetSpeechStatusForCurrentConfiguration();

    public async Task<AudioRuntimeProbeResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        var settings = CurrentSettings();
        var result = CreateResult(settings);
        // When both files are missing, ExecutableMissing is reported.
        if (!result.WhisperExecutableExists || !result.WhisperModelExists)
        {
            return Finish(result, false, result.WhisperExecutableExists ? "ModelMissing" : "ExecutableMissing",
                result.WhisperExecutableExists ? "The whisper.cpp speech model is missing." : "The whisper.cpp runtime (whisper-cli) is missing.");
        }

        // A fresh name per probe keeps concurrent probes from sharing or deleting each other's
        // clip.
        var clipPath = Path.Combine(Path.GetTempPath(), "NorraVio", "audio-probe-" + Guid.NewGuid().ToString("N") + ".wav");
        var timer = Stopwatch.StartNew();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(clipPath)!);
            await File.WriteAllBytesAsync(clipPath, CreateSilentWav(), cancellationToken);
            // The clip is silence, so an empty transcript is the expected outcome and must be
            // allowed.
            var run = await _whisperRunner.RunAsync(new WhisperCppCliAudioRequest
            {
                AttemptId = result.DiagnosticsId,
                DiagnosticsId = result.DiagnosticsId,
                ExecutablePath = settings.WhisperExecutablePath,
                ModelPath = settings.WhisperModelPath,
                AudioPath = clipPath,
                TranslateToEnglish = settings.WhisperTranslateToEnglish,
                Threads = settings.WhisperThreads,
                GpuMode = settings.WhisperGpuMode,
                AllowEmptyTranscript = true,
                IsSyntheticProbe = true,
                Timeout = TimeSpan.FromMinutes(2)
            }, cancellationToken);
            timer.Stop();
            result.WhisperHelpValidationPassed = run.HelpValidated;
            result.WhisperExitCode = run.ExitCode;
            result.WhisperDurationMs = run.DurationMs;
            result.WhisperNoSpeechAccepted = run.NoSpeechAccepted;
            result.WhisperAudioInputEvidenceDetected = run.AudioInputEvidenceDetected;
            result.WhisperDetectedFlags = run.DetectedFlags;
            result.WhisperMissingRequiredFlags = run.MissingRequiredFlags;
            result.WhisperVerifiedNoGpuFlag = run.NoGpuFlagUsed;
            result.WhisperVerifiedProbeVariant = run.ProbeVariantId;
            result.WhisperVerifiedDeviceMode = run.DeviceMode;
            result.WhisperLatestProbeCommandLine = run.SanitizedArgumentList;
            result.WhisperSyntheticProbeAccepted = run.Success;
            result.SyntheticProbeSent = true;
            result.SyntheticProbeAccepted = run.Success;
            // A failed probe saves nothing; Finish remembers the failure against the current
            // fingerprint.
            if (!run.Success)
            {
                result.WhisperFailureCategory = run.FailureCategory;
                return Finish(result, false, string.IsNullOrWhiteSpace(run.FailureCategory) ? "ProbeFailed" : run.FailureCategory,
                    string.IsNullOrWhiteSpace(run.FailureReason) ? "whisper.cpp did not accept the test clip." : run.FailureReason);
            }

            // The record is saved before Finish so the status raised there already reads Verified.
            _store.SaveVerification(CreateRecord(settings, result, timer.ElapsedMilliseconds));
            return Finish(result, true, string.Empty, "Speech recognition is verified on this computer.");
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Only IOException is ignored; any
            // other delete error propagates.
            try { if (File.Exists(clipPath)) File.Delete(clipPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The result is always filled from the current settings, even when false is returned.
    /// </summary>
    public bool TryGetVerifiedResultForCurrentConfiguration(out AudioRuntimeProbeResult result)
    {
        var settings = CurrentSettings();
        result = CreateResult(settings);
        var record = FindVerification(settings);
        if (record is null)
        {
            return false;
        }

        result.Success = true;
        result.AudioSupported = true;
        result.WhisperSyntheticProbeAccepted = true;
        result.WhisperVerifiedProbeVariant = record.VerifiedVariantId;
        result.WhisperVerifiedDeviceMode = record.VerifiedDeviceMode;
        result.UserMessage = "Speech recognition is verified on this computer.";
        return true;
    }

    public string GetVerificationFailureMessageForCurrentConfiguration()
    {
        var settings = CurrentSettings();
        // A remembered failure is shown only while the fingerprint is unchanged and no
        // verification exists. Changing the model or a speech setting hides it.
        return string.Equals(_lastFailureFingerprint, BuildConfigurationFingerprint(settings), StringComparison.Ordinal) && FindVerification(settings) is null
            ? _lastFailureMessage
            : string.Empty;
    }

    public AudioRuntimeSpeechStatus GetSpeechStatusForCurrentConfiguration()
    {
        var settings = CurrentSettings();
        var configured = IsConfigured(settings);
        var record = configured ? FindVerification(settings) : null;
        var fingerprint = configured ? BuildConfigurationFingerprint(settings) : string.Empty;
        var failure = GetVerificationFailureMessageForCurrentConfiguration();
        return new AudioRuntimeSpeechStatus
        {
            ProductionEnabled = record is not null,
            IsConfigured = configured,
            IsVerified = record is not null,
            Backend = "whisper.cpp",
            ModelFileName = Path.GetFileName(settings.WhisperModelPath ?? string.Empty),
            ModelProfile = WhisperModelProfileDetector.DetectProfile(Path.GetFileName(settings.WhisperModelPath ?? string.Empty)),
            ProbeVariant = record?.VerifiedVariantId ?? string.Empty,
            DeviceMode = record?.VerifiedDeviceMode ?? string.Empty,
            State = !configured ? "NotConfigured" : record is not null ? "Verified" : failure.Length > 0 ? "Failed" : "NotVerified",
            Message = !configured
                ? "Configure the whisper.cpp runtime and a speech model to use speech recognition."
                : record is not null ? "Speech recognition is verified on this computer." : failure.Length > 0 ? failure : "Run the speech readiness test to enable speech recognition.",
            FailureReason = failure,
            ConfigurationFingerprint = fingerprint,
            VerificationSource = record is not null ? "MachineRuntimeStore" : "None"
        };
    }

    /// <summary>
    /// Clearing also forgets the last failure, so a configured runtime reads NotVerified
    /// afterwards.
    /// </summary>
    public void ClearSavedAudioRuntimeVerification()
    {
        _store.ClearVerifications(RuntimeKind, TaskModality);
        _lastFailureFingerprint = string.Empty;
        _lastFailureMessage = string.Empty;
        RaiseStatusChanged();
    }

    public string GetLocalRuntimeStoreFolderPath() => _store.StoreFolderPath;

    /// <summary>
    /// Before the configuration service is initialized, normalized default settings are used, which
    /// can make IsConfigured false.
    /// </summary>
    private LlamaCppSettings CurrentSettings() =>
        _configuration.IsInitialized ? _configuration.Current.LlamaCppSettings : new LlamaCppSettings().Normalize();

    /// <summary>
    /// Matching needs this machine's key as well, so a store from another machine never verifies
    /// here.
    /// </summary>
    private LocalRuntimeVerificationRecord? FindVerification(LlamaCppSettings settings) =>
        IsConfigured(settings)
            ? _store.FindSuccessfulVerification(_store.GetMachineIdentity().MachineKey, RuntimeKind, TaskModality, BuildConfigurationFingerprint(settings))
            : null;

    private static bool IsConfigured(LlamaCppSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.WhisperExecutablePath) && File.Exists(settings.WhisperExecutablePath)
        && !string.IsNullOrWhiteSpace(settings.WhisperModelPath) && File.Exists(settings.WhisperModelPath);

    private static AudioRuntimeProbeResult CreateResult(LlamaCppSettings settings) => new()
    {
        Provider = "whisper.cpp",
        RuntimeMode = "LocalCli",
        AudioBackend = "whisper.cpp",
        SelectedProductionBackend = "whisper.cpp",
        WhisperExecutablePath = settings.WhisperExecutablePath ?? string.Empty,
        WhisperExecutableFileName = Path.GetFileName(settings.WhisperExecutablePath ?? string.Empty),
        WhisperExecutableExists = !string.IsNullOrWhiteSpace(settings.WhisperExecutablePath) && File.Exists(settings.WhisperExecutablePath),
        WhisperModelPath = settings.WhisperModelPath ?? string.Empty,
        WhisperModelFileName = Path.GetFileName(settings.WhisperModelPath ?? string.Empty),
        WhisperModelExists = !string.IsNullOrWhiteSpace(settings.WhisperModelPath) && File.Exists(settings.WhisperModelPath),
        ModelFolderRoot = settings.ModelFolder,
        WhisperThreads = settings.WhisperThreads,
        WhisperTranslateToEnglish = settings.WhisperTranslateToEnglish,
        WhisperGpuMode = settings.WhisperGpuMode,
        DiagnosticsId = Guid.NewGuid().ToString("N")[..12],
        ConfigurationFingerprint = BuildConfigurationFingerprint(settings)
    };

    /// <summary>
    /// Every probe outcome passes through here. Success clears the remembered failure, and
    /// SpeechStatusChanged is raised each time.
    /// </summary>
    private AudioRuntimeProbeResult Finish(AudioRuntimeProbeResult result, bool success, string failureCategory, string message)
    {
        result.Success = success;
        result.AudioSupported = success;
        result.FailureCategory = failureCategory;
        result.FailureReason = success ? string.Empty : message;
        result.UserMessage = message;
        result.DiagnosticsSummary = $"backend=whisper.cpp; success={success}; failure={failureCategory}; exit={result.WhisperExitCode}; durationMs={result.WhisperDurationMs}";
        _lastFailureFingerprint = success ? string.Empty : result.ConfigurationFingerprint;
        _lastFailureMessage = success ? string.Empty : message;
        RaiseStatusChanged();
        return result;
    }

    private void RaiseStatusChanged()
    {
        _currentSpeechStatus = GetSpeechStatusForCurrentConfiguration();
        SpeechStatusChanged?.Invoke(this, _currentSpeechStatus);
    }

    /// <summary>
    /// Paths are kept only as SHA-256 hashes beside their file names.
    /// </summary>
    private LocalRuntimeVerificationRecord CreateRecord(LlamaCppSettings settings, AudioRuntimeProbeResult result, long durationMs)
    {
        var now = DateTimeOffset.UtcNow;
        return new LocalRuntimeVerificationRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            MachineKey = _store.GetMachineIdentity().MachineKey,
            RuntimeKind = RuntimeKind,
            TaskModality = TaskModality,
            BackendKind = "whisper.cpp",
            ConfigurationFingerprint = result.ConfigurationFingerprint,
            SettingsFingerprint = result.ConfigurationFingerprint,
            ExecutablePathHash = Hash(settings.WhisperExecutablePath),
            ExecutableFileName = result.WhisperExecutableFileName,
            ExecutableFileFingerprint = FileFingerprint(settings.WhisperExecutablePath),
            ModelPathHash = Hash(settings.WhisperModelPath),
            ModelFileName = result.WhisperModelFileName,
            ModelFileFingerprint = FileFingerprint(settings.WhisperModelPath),
            VerifiedVariantId = result.WhisperVerifiedProbeVariant,
            VerifiedDeviceMode = result.WhisperVerifiedDeviceMode,
            Success = true,
            GpuMode = settings.WhisperGpuMode,
            AudioBackend = "whisper.cpp",
            TranslateToEnglish = settings.WhisperTranslateToEnglish,
            Threads = settings.WhisperThreads,
            VerificationState = "Verified",
            ProbeVersion = ProbeVersion,
            DurationMs = durationMs,
            VerifiedAtUtc = now,
            LastUsedAtUtc = now
        };
    }

    /// <summary>
    /// Including ProbeVersion means changing it invalidates every saved verification. Replacing or
    /// touching either file, or changing translate, threads or GPU mode, does the same. Language is
    /// not part of the fingerprint.
    /// </summary>
    private static string BuildConfigurationFingerprint(LlamaCppSettings settings) =>
        Hash(string.Join("|",
            ProbeVersion,
            FileFingerprint(settings.WhisperExecutablePath),
            FileFingerprint(settings.WhisperModelPath),
            settings.WhisperTranslateToEnglish,
            settings.WhisperThreads,
            settings.WhisperGpuMode));

    /// <summary>
    /// A missing path yields "missing" so a fingerprint can still be built. Otherwise the form is
    /// "FULLPATH:length:ticks", upper-cased so case variants of one path agree.
    /// </summary>
    private static string FileFingerprint(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return "missing";
        }

        var info = new FileInfo(path);
        return $"{Path.GetFullPath(path).ToUpperInvariant()}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
    }

    private static string Hash(string? value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    /// <summary>
    /// One second of 16 kHz mono 16-bit silence, the format whisper.cpp reads directly.
    /// </summary>
    private static byte[] CreateSilentWav()
    {
        // The 44-byte header plus 32,000 data bytes (16,000 samples × 2 bytes) makes 32,044 bytes.
        // The RIFF size is 36 + 32,000, the byte rate is 32,000 and the block align is 2. Zeroed
        // 16-bit PCM samples are silence.
        const int sampleRate = 16_000;
        const int dataLength = sampleRate * 2;
        using var stream = new MemoryStream(44 + dataLength);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataLength);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataLength);
        writer.Write(new byte[dataLength]);
        writer.Flush();
        return stream.ToArray();
    }
}
