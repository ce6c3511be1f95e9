
/*
 * Holds the request and result data for a whisper.cpp command-line transcription run. The request
 * names the executable, model and audio paths along with language, thread, timeout, GPU and chunk
 * options. The result records how the process started and exited, the transcript, failure details
 * and excerpts of the process output. Both are plain settable classes whose only behavior is their
 * default values.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class WhisperCppCliAudioRequest
{
    public string AttemptId { get; set; } = string.Empty;
    public string DiagnosticsId { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    /// <summary>
    /// Language and GpuMode default to the literal "Auto" rather than empty, so an unset request
    /// still carries a mode string.
    /// </summary>
    public string Language { get; set; } = "Auto";
    public bool TranslateToEnglish { get; set; }
    /// <summary>
    /// Defaults to zero and is stored as given, with no range check in this class.
    /// </summary>
    public int Threads { get; set; }
    /// <summary>
    /// Defaults to three minutes for each request.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(3);
    public bool AllowEmptyTranscript { get; set; }
    public string GpuMode { get; set; } = "Auto";
    public bool IsSyntheticProbe { get; set; }
    public string ProbeVariantId { get; set; } = string.Empty;
    public bool ForceNoGpu { get; set; }
    /// <summary>
    /// Both chunk fields default to zero, so a request that was never split reads as index 0 of
    /// count 0.
    /// </summary>
    public int ChunkIndex { get; set; }
    public int ChunkCount { get; set; }
}

public sealed class WhisperCppCliAudioResult
{
    /// <summary>
    /// Defaults to false, so a result that is never filled in reports failure.
    /// </summary>
    public bool Success { get; set; }
    public bool HelpValidated { get; set; }
    public bool ProcessStarted { get; set; }
    public bool ProcessExited { get; set; }
    public int ExitCode { get; set; }
    public int DurationMs { get; set; }
    public string DetectedFlags { get; set; } = string.Empty;
    public string MissingRequiredFlags { get; set; } = string.Empty;
    public string TranscriptText { get; set; } = string.Empty;
    public int StdoutCharCount { get; set; }
    public int StderrCharCount { get; set; }
    public bool AudioInputEvidenceDetected { get; set; }
    public string AudioInputEvidenceSource { get; set; } = string.Empty;
    public bool NoSpeechAccepted { get; set; }
    public string FailureReason { get; set; } = string.Empty;
    public string FailureCategory { get; set; } = string.Empty;
    public bool NoGpuFlagUsed { get; set; }
    public string ProbeVariantId { get; set; } = string.Empty;
    public string DeviceMode { get; set; } = string.Empty;
    public string SanitizedArgumentList { get; set; } = string.Empty;
    public string ExactCommandLine { get; set; } = string.Empty;
    public string FirstStdoutExcerpt { get; set; } = string.Empty;
    public string LastStdoutExcerpt { get; set; } = string.Empty;
    public string FirstStderrExcerpt { get; set; } = string.Empty;
    public string LastStderrExcerpt { get; set; } = string.Empty;
    /// <summary>
    /// The four detected-version fields start as "Unknown" instead of empty, so an unset value
    /// reads as Unknown rather than blank.
    /// </summary>
    public string DetectedBackendKind { get; set; } = "Unknown";
    public string DetectedBackendVersion { get; set; } = "Unknown";
    public string DetectedDriverVersion { get; set; } = "Unknown";
    public string DetectedRuntimeBuildVersion { get; set; } = "Unknown";
    public string MetadataSafeDetails { get; set; } = string.Empty;
}
