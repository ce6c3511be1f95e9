/*
 * Plain mutable data holders for one run of an external multimodal command-line tool over an audio
 * file. The request carries the file paths, the prompt, sampling settings, the timeout and chunk
 * position. The result records the outcome: which flags the tool's help output showed, process
 * state, stream excerpts and counts, the transcript, and failure details. Neither type has any
 * behaviour, so whatever builds the request and fills the result decides which fields matter. Most
 * strings default to empty rather than null.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class LlamaMtmdCliAudioRequest
{
    public string AttemptId { get; set; } = string.Empty;

    public string DiagnosticsId { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string ModelPath { get; set; } = string.Empty;

    public string MmprojPath { get; set; } = string.Empty;

    public string AudioPath { get; set; } = string.Empty;

    /// <summary>
    /// Default instruction sent to the tool when a caller does not replace it.
    /// </summary>
    public string Prompt { get; set; } = "Transcribe the following audio. Return only the transcription.";

    /// <summary>
    /// Defaults to 64 tokens, while ContextSize and Temperature have no initializer and stay 0
    /// unless set.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 64;

    public int ContextSize { get; set; }

    public double Temperature { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(3);

    public bool AllowEmptyTranscript { get; set; }

    public bool IsSyntheticProbe { get; set; }

    public bool UseStrongerSyntheticProbe { get; set; }

    /// <summary>
    /// ChunkIndex and ChunkCount both start at 0, and nothing in this type checks that the index is
    /// below the count.
    /// </summary>
    public int ChunkIndex { get; set; }

    public int ChunkCount { get; set; }

    /// <summary>
    /// CliFitMode and CliFitArguments appear on both request and result, so a result can carry the
    /// fit settings alongside its outcome.
    /// </summary>
    public string CliFitMode { get; set; } = string.Empty;

    public string CliFitArguments { get; set; } = string.Empty;
}

public sealed class LlamaMtmdCliAudioResult
{
    public bool Success { get; set; }

    public bool HelpValidated { get; set; }

    public string DetectedRequiredFlags { get; set; } = string.Empty;

    public string MissingRequiredFlags { get; set; } = string.Empty;

    public bool AudioInputEvidenceDetected { get; set; }

    public string AudioInputEvidenceSource { get; set; } = string.Empty;

    public bool NoSpeechAccepted { get; set; }

    public string SyntheticProbeConfidence { get; set; } = string.Empty;

    public string ProbeVariantId { get; set; } = string.Empty;

    public string VariantSummary { get; set; } = string.Empty;

    public string VariantSummaries { get; set; } = string.Empty;

    public string SupportedModelFlags { get; set; } = string.Empty;

    public string SupportedMmprojFlags { get; set; } = string.Empty;

    public string SupportedAudioFlags { get; set; } = string.Empty;

    public string UnsupportedAudioFlags { get; set; } = string.Empty;

    public string SupportedPromptFlags { get; set; } = string.Empty;

    public string SupportedTokenFlags { get; set; } = string.Empty;

    public string SupportedTemperatureFlags { get; set; } = string.Empty;

    public string SupportedDeviceFlags { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, FitOffSupported and FitFlagSyntax start as "unknown", which sets
    /// an unset value apart from an empty one.
    /// </summary>
    public string FitOffSupported { get; set; } = "unknown";

    public string FitFlagSyntax { get; set; } = "unknown";

    public string CliFitMode { get; set; } = string.Empty;

    public string CliFitArguments { get; set; } = string.Empty;

    public string CpuOnlyArgumentUsed { get; set; } = string.Empty;

    public string RejectedFlag { get; set; } = string.Empty;

    public string CrashCategory { get; set; } = string.Empty;

    /// <summary>
    /// ExitCode defaults to 0, so it means a real exit status only when ProcessExited is true.
    /// </summary>
    public bool ProcessStarted { get; set; }

    public bool ProcessExited { get; set; }

    public int ExitCode { get; set; }

    public bool FitFlagSupported { get; set; }

    public bool CpuOnlyVariantSupported { get; set; }

    public bool ModelLoadMentioned { get; set; }

    public bool MmprojLoadMentioned { get; set; }

    public bool DeviceMentioned { get; set; }

    public bool ErrorMentioned { get; set; }

    /// <summary>
    /// Head and tail excerpts of each stream. StdoutCharCount and StderrCharCount keep the full
    /// lengths, which the excerpts alone do not show.
    /// </summary>
    public string FirstStdoutExcerpt { get; set; } = string.Empty;

    public string LastStdoutExcerpt { get; set; } = string.Empty;

    public string FirstStderrExcerpt { get; set; } = string.Empty;

    public string LastStderrExcerpt { get; set; } = string.Empty;

    public string SanitizedArgumentList { get; set; } = string.Empty;

    /// <summary>
    /// Milliseconds in an int, which tops out near 24.8 days (2,147,483,647 ms).
    /// </summary>
    public int DurationMs { get; set; }

    public int StdoutCharCount { get; set; }

    public int StderrCharCount { get; set; }

    public string TranscriptText { get; set; } = string.Empty;

    public string FailureReason { get; set; } = string.Empty;

    public string FailureCategory { get; set; } = string.Empty;

    public string OutputExcerpt { get; set; } = string.Empty;

    public string MetadataSafeDetails { get; set; } = string.Empty;
}
