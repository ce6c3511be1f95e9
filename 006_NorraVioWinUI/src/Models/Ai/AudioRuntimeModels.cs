/*
 * Holds the data passed between the audio runtime probe, the speech status view and the
 * transcription send code, as plain mutable property bags with no logic of their own.
 * AudioRuntimeProbeResult collects findings about the llama server, the LlamaMtmdCli tool and
 * Whisper, and AudioRuntimeSpeechStatus is a smaller summary. The synthetic probe request and
 * results describe one test send and its per-endpoint attempts, and the transcription send request
 * and result describe one audio chunk. Every property has a public setter and most strings start
 * empty, so a fresh instance means nothing has been recorded yet. The request-shape type comes
 * from the imported Services.Ai namespace.
 */
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Gathers the findings of one audio runtime probe into flat properties. Booleans default to false
/// and ints to 0, so an unset check and a failed check look the same unless a related field says
/// otherwise.
/// </summary>
public sealed class AudioRuntimeProbeResult
{
    /// <summary>
    /// Success is an independent flag. Nothing in this class ties it to AudioSupported or any other
    /// field, so whatever fills the result decides how they relate.
    /// </summary>
    public bool Success { get; set; }
    public bool AudioSupported { get; set; }
    public bool RuntimeReportsAudioModality { get; set; }
    public bool ProviderSenderImplemented { get; set; }
    public bool SyntheticProbeSent { get; set; }
    public bool SyntheticProbeAccepted { get; set; }
    public bool PropsReachable { get; set; }
    /// <summary>
    /// Stays 0 until a status is stored, and 0 is not a valid HTTP status. PropsReachable
    /// separately records whether the endpoint answered.
    /// </summary>
    public int PropsHttpStatusCode { get; set; }
    public bool AudioAdapterConfigured { get; set; }
    public bool AudioAdapterExists { get; set; }
    public bool LlamaMtmdCliConfigured { get; set; }
    public bool LlamaMtmdCliExists { get; set; }
    public bool LlamaMtmdCliHelpValidated { get; set; }
    public bool LlamaMtmdCliAudioInputEvidenceDetected { get; set; }
    public bool LlamaMtmdCliNoSpeechAccepted { get; set; }
    public bool StrongerSyntheticProbeUsed { get; set; }
    public bool LlamaMtmdCliFitFlagSupported { get; set; }
    public bool LlamaMtmdCliCpuOnlyVariantSupported { get; set; }
    public bool WhisperExecutableExists { get; set; }
    public bool WhisperModelExists { get; set; }
    public bool SpeechModelFolderExists { get; set; }
    /// <summary>
    /// A count rather than a flag, so 0 means no installed Whisper models were counted.
    /// </summary>
    public int InstalledWhisperModelCount { get; set; }
    public bool WhisperHelpValidationPassed { get; set; }
    public bool WhisperSyntheticProbeAccepted { get; set; }
    public bool WhisperNoSpeechAccepted { get; set; }
    /// <summary>
    /// WhisperExitCode, WhisperDurationMs and WhisperTranscriptCharCount all start at 0. An exit
    /// code of 0 here is therefore the same value as never set, so read it together with the
    /// Whisper accepted and validation flags.
    /// </summary>
    public int WhisperExitCode { get; set; }
    public int WhisperDurationMs { get; set; }
    public int WhisperTranscriptCharCount { get; set; }
    public bool WhisperAudioInputEvidenceDetected { get; set; }
    public int WhisperThreads { get; set; }
    public bool WhisperTranslateToEnglish { get; set; }
    public bool WhisperVerifiedNoGpuFlag { get; set; }

    /// <summary>
    /// Two separate flags rather than one. Both stay false until a version check sets one, so both
    /// false means the range was not determined. Test each flag rather than negating the other.
    /// </summary>
    public bool BackendVersionWithinKnownStableRange { get; set; }
    public bool BackendVersionOutsideKnownStableRange { get; set; }
    /// <summary>
    /// Started, exited and the exit code together describe the CLI run. LlamaMtmdCliExitCode
    /// defaults to 0, so it only carries meaning once LlamaMtmdCliProcessExited is true.
    /// </summary>
    public bool LlamaMtmdCliProcessStarted { get; set; }
    public bool LlamaMtmdCliProcessExited { get; set; }
    public int LlamaMtmdCliExitCode { get; set; }
    public bool LlamaMtmdCliModelLoadMentioned { get; set; }
    public bool LlamaMtmdCliMmprojLoadMentioned { get; set; }
    public bool LlamaMtmdCliDeviceMentioned { get; set; }
    public bool LlamaMtmdCliErrorMentioned { get; set; }
    /// <summary>
    /// Kept apart from RuntimeReportsAudioModality. That flag being false can mean not reported or
    /// not checked, while this one separates an explicit false from the server.
    /// </summary>
    public bool PropsAudioExplicitlyFalse { get; set; }


    public bool MmprojArgumentPassed { get; set; }
    public bool MmprojLoadMentioned { get; set; }
    /// <summary>
    /// Succeeded and failed are separate booleans, so both false can mean no load outcome was
    /// recorded.
    /// </summary>
    public bool MmprojLoadSucceeded { get; set; }
    public bool MmprojLoadFailed { get; set; }
    public bool AudioMentionedInServerLog { get; set; }
    /// <summary>
    /// Has no initializer, so it starts at the default value of AudioRuntimeRequestShape until it
    /// is set.
    /// </summary>
    public AudioRuntimeRequestShape SupportedRequestShape { get; set; }
    public int AudioContextSize { get; set; }
    public int AudioMaxOutputTokens { get; set; }
    public double AudioTemperature { get; set; }
    /// <summary>
    /// Nullable, so it stays null when no synthetic send was recorded. Readers must check it before
    /// reaching the nested endpoint results.
    /// </summary>
    public AudioSyntheticProbeSendResult? SyntheticProbeSendResult { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string RuntimeMode { get; set; } = string.Empty;
    public string AudioBackend { get; set; } = string.Empty;
    public string SelectedProductionBackend { get; set; } = string.Empty;
    public string LlamaServerPath { get; set; } = string.Empty;
    public string LlamaMtmdCliPath { get; set; } = string.Empty;
    public string LlamaMtmdCliVersionText { get; set; } = string.Empty;
    public string LlamaServerVersionText { get; set; } = string.Empty;
    public string EndpointChecked { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    /// <summary>
    /// ServerOwner starts as lowercase "unknown" rather than empty, as do
    /// LlamaMtmdCliFitOffSupported and LlamaMtmdCliFitFlagSyntax, while the Detected fields and
    /// DeviceCompatibilityStability use "Unknown". Any comparison against these defaults must use
    /// the exact text or a case-insensitive compare.
    /// </summary>
    public string ServerOwner { get; set; } = "unknown";
    public string ServerOwnerDetails { get; set; } = string.Empty;
    public string PropsTopLevelKeys { get; set; } = string.Empty;
    public string PropsModalitiesText { get; set; } = string.Empty;
    public string PropsAudioDetectionSource { get; set; } = string.Empty;
    public string PropsModelName { get; set; } = string.Empty;
    public string PropsParseError { get; set; } = string.Empty;
    public string LoadedModelReportedByServer { get; set; } = string.Empty;
    public string AudioModelConfiguredFileName { get; set; } = string.Empty;
    public string AudioModelPath { get; set; } = string.Empty;
    public string AudioAdapterFileName { get; set; } = string.Empty;
    public string AudioAdapterPath { get; set; } = string.Empty;
    public string LlamaMtmdCliFileName { get; set; } = string.Empty;
    public string LlamaMtmdCliHelpFailureReason { get; set; } = string.Empty;
    public string LlamaMtmdCliDetectedRequiredFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliMissingRequiredFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliAudioInputEvidenceSource { get; set; } = string.Empty;
    public string LlamaMtmdCliSyntheticProbeConfidence { get; set; } = string.Empty;
    public string LlamaMtmdCliProbeVariantId { get; set; } = string.Empty;
    public string LlamaMtmdCliVariantSummaries { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedModelFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedMmprojFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedAudioFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliUnsupportedAudioFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedPromptFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedTokenFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedTemperatureFlags { get; set; } = string.Empty;
    public string LlamaMtmdCliSupportedDeviceFlags { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a string rather than a bool, so it can hold a third "unknown" state beside whatever
    /// answer the probe writes.
    /// </summary>
    public string LlamaMtmdCliFitOffSupported { get; set; } = "unknown";
    public string LlamaMtmdCliFitFlagSyntax { get; set; } = "unknown";
    public string LlamaMtmdCliFitMode { get; set; } = string.Empty;
    public string LlamaMtmdCliFitArguments { get; set; } = string.Empty;
    public string LlamaMtmdCliCpuOnlyArgumentUsed { get; set; } = string.Empty;
    public string WhisperExecutablePath { get; set; } = string.Empty;
    public string WhisperExecutableFileName { get; set; } = string.Empty;
    public string WhisperModelPath { get; set; } = string.Empty;
    public string WhisperModelFileName { get; set; } = string.Empty;
    public string ModelFolderRoot { get; set; } = string.Empty;
    public string SelectedWhisperModelId { get; set; } = string.Empty;
    public string SelectedWhisperModelInstallState { get; set; } = string.Empty;
    public string SelectedWhisperModelProfile { get; set; } = string.Empty;
    public string AudioRuntimeProbeStaleReason { get; set; } = string.Empty;
    public string WhisperDetectedFlags { get; set; } = string.Empty;
    public string WhisperMissingRequiredFlags { get; set; } = string.Empty;
    public string WhisperFailureCategory { get; set; } = string.Empty;
    public string WhisperGpuMode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Auto", while AudioTranscriptionSendRequest.Language defaults to "Auto-detect".
    /// Because the spellings differ, copying one into the other carries a different default text.
    /// </summary>
    public string WhisperLanguage { get; set; } = "Auto";
    public string WhisperBestProbeVariant { get; set; } = string.Empty;
    public string WhisperVerifiedProbeVariant { get; set; } = string.Empty;
    public string WhisperVerifiedDeviceMode { get; set; } = string.Empty;
    public string WhisperDefaultVariantHealth { get; set; } = string.Empty;
    public string WhisperNoGpuVariantHealth { get; set; } = string.Empty;
    public string WhisperProbeVariantSummaries { get; set; } = string.Empty;
    public string WhisperLatestProbeCommandLine { get; set; } = string.Empty;
    public string WhisperFirstStderrExcerpt { get; set; } = string.Empty;
    public string WhisperLastStderrExcerpt { get; set; } = string.Empty;
    public string WhisperFirstStdoutExcerpt { get; set; } = string.Empty;
    public string WhisperLastStdoutExcerpt { get; set; } = string.Empty;
    public string RuntimeDeviceRecommendationText { get; set; } = string.Empty;
    /// <summary>
    /// These five default to "Unknown", so the value is never empty even when detection did not
    /// run.
    /// </summary>
    public string DetectedBackendKind { get; set; } = "Unknown";
    public string DetectedBackendVersion { get; set; } = "Unknown";
    public string DetectedDriverVersion { get; set; } = "Unknown";
    public string DetectedRuntimeBuildVersion { get; set; } = "Unknown";
    public string DeviceCompatibilityStability { get; set; } = "Unknown";
    public string DeviceCompatibilityReason { get; set; } = string.Empty;
    public string CompatibilityRuleSource { get; set; } = string.Empty;
    public string AdvisorSkippedReason { get; set; } = string.Empty;
    public string AdvisorRecommendedVariantReason { get; set; } = string.Empty;
    public string LlamaMtmdCliRejectedFlag { get; set; } = string.Empty;
    public string LlamaMtmdCliCrashCategory { get; set; } = string.Empty;
    public string PropsMediaMarkerText { get; set; } = string.Empty;
    public string PropsEndpointPropsText { get; set; } = string.Empty;
    public string PropsModelAlias { get; set; } = string.Empty;
    public string ModelsEndpointIds { get; set; } = string.Empty;
    public string StartupFailureExcerpt { get; set; } = string.Empty;
    public string FailureCategory { get; set; } = string.Empty;
    public string DiagnosticsSummary { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public string DiagnosticsId { get; set; } = string.Empty;
    public string ConfigurationFingerprint { get; set; } = string.Empty;
    public string RawDetailsForDebug { get; set; } = string.Empty;
    public string SyntheticProbeClipPath { get; set; } = string.Empty;
    public string SuccessfulSyntheticShapeId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "wav", the same as AudioTranscriptionSendRequest.InputAudioFormat. A request
    /// copied from a fresh probe result therefore carries the same format.
    /// </summary>
    public string InputAudioFormat { get; set; } = "wav";
}

/// <summary>
/// A condensed status of the speech path. Configuration, verification and staleness are separate
/// flags, so a status can be verified and stale at once.
/// </summary>
public sealed class AudioRuntimeSpeechStatus
{
    public bool ProductionEnabled { get; set; }
    public bool IsConfigured { get; set; }
    public bool IsVerified { get; set; }
    public bool IsStale { get; set; }
    public string Backend { get; set; } = string.Empty;
    public string ModelFileName { get; set; } = string.Empty;
    public string ModelProfile { get; set; } = string.Empty;
    public string ProbeVariant { get; set; } = string.Empty;
    public string DeviceMode { get; set; } = string.Empty;
    /// <summary>
    /// State starts as "Unknown" and VerificationSource as "None" rather than empty, so a fresh
    /// status always has text in both.
    /// </summary>
    public string State { get; set; } = "Unknown";
    public string Message { get; set; } = string.Empty;
    public string FailureCategory { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
    public string ConfigurationFingerprint { get; set; } = string.Empty;
    public string VerificationSource { get; set; } = "None";
    public string StaleReason { get; set; } = string.Empty;
}

/// <summary>
/// Inputs for one synthetic probe send. Port defaults to 0 and BaseUrl to empty, and both stay that
/// way until the caller fills them.
/// </summary>
public sealed class AudioSyntheticProbeRequest
{
    public int Port { get; set; }
    public string DiagnosticsId { get; set; } = string.Empty;
    public string SyntheticAudioPath { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a synthetic probe send. It keeps one overall answer plus a list of per-endpoint
/// results.
/// </summary>
public sealed class AudioSyntheticProbeSendResult
{
    public bool Success { get; set; }
    public AudioRuntimeRequestShape RequestShape { get; set; }
    public int HttpStatusCode { get; set; }
    public bool RuntimeAcceptedAudio { get; set; }
    public string Endpoint { get; set; } = string.Empty;
    public string TranscriptTextPreview { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public string DiagnosticsId { get; set; } = string.Empty;
    public string MetadataSafeDetails { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty collection expression, so a new instance has a non-null list that callers
    /// can add to directly.
    /// </summary>
    public List<AudioSyntheticEndpointProbeResult> EndpointResults { get; set; } = [];
}

/// <summary>
/// Describes one endpoint attempt: HTTP data, timing, request sizes, and exception type names.
/// Exceptions are stored as strings rather than exception objects.
/// </summary>
public sealed class AudioSyntheticEndpointProbeResult
{
    public int HttpStatusCode { get; set; }
    public int ResponseLength { get; set; }
    public bool LookedLikeTranscription { get; set; }
    /// <summary>
    /// LookedLikeTranscription and Accepted are separate, so an attempt can be recorded as accepted
    /// without its response looking like a transcript, or the reverse.
    /// </summary>
    public bool Accepted { get; set; }
    public int DurationMs { get; set; }
    public bool ServerAliveAfterRequest { get; set; }
    public int RequestJsonByteLength { get; set; }
    public int RequestContentLength { get; set; }
    public string Path { get; set; } = string.Empty;
    public string ShapeId { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string ResponseExcerpt { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string InnerExceptionType { get; set; } = string.Empty;
    public string ExceptionCategory { get; set; } = string.Empty;
}

/// <summary>
/// Everything needed to send one audio chunk. It carries HTTP fields (Endpoint, RequestShape) and
/// local CLI fields (CliExecutablePath, ModelPath, MmprojPath), so the same type holds settings for
/// either path.
/// </summary>
public sealed class AudioTranscriptionSendRequest
{
    public string AttemptId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// ChunkIndex and ChunkCount both default to 0, so a request that never sets them reads as
    /// index 0 of 0 chunks.
    /// </summary>
    public int ChunkIndex { get; set; }
    public int ChunkCount { get; set; }
    /// <summary>
    /// Start and end default to TimeSpan.Zero, and nothing here checks that the end comes after the
    /// start.
    /// </summary>
    public TimeSpan SourceStartTime { get; set; }
    public TimeSpan SourceEndTime { get; set; }
    public string ChunkPath { get; set; } = string.Empty;
    public string SourceContextItemId { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    public string Language { get; set; } = "Auto-detect";
    public string Prompt { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string ModelFileName { get; set; } = string.Empty;
    public bool IncludeTimecodes { get; set; }
    /// <summary>
    /// Like the other request-shape properties, it has no initializer and starts at the type's
    /// default until set.
    /// </summary>
    public AudioRuntimeRequestShape RequestShape { get; set; }
    public int ContextSize { get; set; }
    public int MaxOutputTokens { get; set; }
    public double Temperature { get; set; }
    public bool TranslateToEnglish { get; set; }
    public int Threads { get; set; }
    public bool WhisperForceNoGpu { get; set; }
    public string CliExecutablePath { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    public string MmprojPath { get; set; } = string.Empty;
    public string SyntheticShapeId { get; set; } = string.Empty;
    public string InputAudioFormat { get; set; } = "wav";
    public string CliFitMode { get; set; } = string.Empty;
    public string CliFitArguments { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to 60 seconds when the caller does not set a timeout.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Defaults to true, unlike the other booleans in this class, so callers must set it to false
    /// explicitly.
    /// </summary>
    public bool IsTeacherSideContextMaterial { get; set; } = true;
    /// <summary>
    /// GpuMode defaults to "Auto" and WhisperForceNoGpu defaults to false. Both are carried, and
    /// nothing here reconciles them.
    /// </summary>
    public string GpuMode { get; set; } = "Auto";
    public string WhisperProbeVariantId { get; set; } = string.Empty;
}

/// <summary>
/// Result of one transcription send. Success, RuntimeAcceptedAudio and
/// ResponseLookedLikeTranscription are separate flags, so a response can be accepted without
/// looking like a transcript.
/// </summary>
public sealed class AudioTranscriptionSendResult
{
    public bool Success { get; set; }
    public AudioRuntimeRequestShape RequestShape { get; set; }
    public int HttpStatusCode { get; set; }
    public bool RuntimeAcceptedAudio { get; set; }
    public bool ResponseLookedLikeTranscription { get; set; }
    public string TranscriptText { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so Warnings is never null on a new instance and can be appended to
    /// without a check.
    /// </summary>
    public List<string> Warnings { get; set; } = [];
    public string ErrorMessage { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string DiagnosticsId { get; set; } = string.Empty;
    public string MetadataSafeDetails { get; set; } = string.Empty;
    /// <summary>
    /// Stays 0 until the sender records a duration, so 0 cannot be told apart from an unmeasured
    /// send.
    /// </summary>
    public int DurationMs { get; set; }
}
