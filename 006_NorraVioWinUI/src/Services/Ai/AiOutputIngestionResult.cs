/*
 * Carries the outcome of turning raw model output into a value of type T, together with flags,
 * lengths and error texts describing each repair or normalization step tried along the way.
 * Callers set the fields as ingestion proceeds. The few computed members turn those fields into
 * counts that can be summed across many results.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiOutputIngestionResult<T>
{
    public bool Success { get; set; }
    public T? Value { get; set; }
    /// <summary>
    /// These string properties have no initializer, so they stay null until set; only the strings
    /// further down start as empty.
    /// </summary>
    public string SafeUserMessage { get; set; }
    public string TechnicalError { get; set; }
    public string ExtractedJson { get; set; }
    public string RepairedJson { get; set; }
    public bool UsedRawFallback { get; set; }
    public bool WasMarkdownFenced { get; set; }
    public bool HadCommentaryStripped { get; set; }
    public bool HadUnescapedControlCharsRepaired { get; set; }
    public bool WasTruncated { get; set; }
    public bool HasUnrecoverableJsonError { get; set; }
    public bool OutputIngestionNoThrowBoundaryHit { get; set; }
    public bool IngestionNormalizationFailed { get; set; }
    public bool MaterialDraftSchemaNormalizationAttempted { get; set; }
    public bool MaterialDraftSchemaNormalizationSucceeded { get; set; }
    public bool MaterialDraftSchemaNormalizationFailed { get; set; }
    public bool MaterialDraftSchemaNormalizationReturnedOriginal { get; set; }
    public int MaterialDraftSchemaNormalizationInputLength { get; set; }
    public int MaterialDraftSchemaNormalizationOutputLength { get; set; }
    public bool RawNewlineInJsonStringDetected { get; set; }
    public bool RawNewlineInJsonStringRepaired { get; set; }
    public bool NormalizeMaterialDraftSchemaReturnedOriginal { get; set; }
    public bool RawControlCharactersInsideJsonStringDetected { get; set; }
    public bool RawControlCharactersInsideJsonStringEscaped { get; set; }
    public bool TrailingTextAfterJsonDetected { get; set; }
    public bool TrailingTextAfterJsonTrimmed { get; set; }
    public bool InvalidTextAfterJsonValueDetected { get; set; }
    public bool InvalidTextAfterJsonValueRepaired { get; set; }
    public bool InvalidTextAfterJsonValueUnrepairable { get; set; }
    public bool OutputIngestionOpenContainerDetected { get; set; }
    public string OutputIngestionFailureKind { get; set; }
    public int OriginalOutputLength { get; set; }
    public int ExtractedJsonLength { get; set; }
    public int RepairedJsonLength { get; set; }
    public string InitialParseError { get; set; }
    public string FinalParseError { get; set; }
    public bool RawFallbackCreated { get; set; }
    public bool RepairAttemptOutputIngestionSuccess { get; set; }
    /// <summary>
    /// Counts come from the list itself, so every string added to RepairActions raises this count
    /// by one with no separate counter to keep in step.
    /// </summary>
    public int JsonRepairCount => RepairActions.Count;
    public bool OutputIngestionUsed { get; set; } = true;
    /// <summary>
    /// Fixed from the generic argument when the object is built, so a result created for a List of
    /// strings reports "List`1", the runtime name without the type arguments.
    /// </summary>
    public string ParsedType { get; set; } = typeof(T).Name;
    /// <summary>
    /// Either flag on its own yields 1, and both together still yield 1, so one result never counts
    /// as two fallbacks.
    /// </summary>
    public int RawFallbackCount => RawFallbackCreated || UsedRawFallback ? 1 : 0;
    /// <summary>
    /// A result counts as one failure whenever Success is false, including when no parse error was
    /// recorded.
    /// </summary>
    public int ParseFailureCount => Success ? 0 : 1;
    public string RawOutput { get; set; } = string.Empty;
    public string ProviderTaskKind { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty and are meant to be appended to in order; RepairActions also drives
    /// JsonRepairCount.
    /// </summary>
    public List<string> RepairActions { get; set; } = [];
    public List<string> ParseErrors { get; set; } = [];
    public string OutputIngestionExceptionCaughtType { get; set; } = string.Empty;
    public string MaterialDraftSchemaNormalizationExceptionType { get; set; } = string.Empty;
    public string MaterialDraftSchemaNormalizationError { get; set; } = string.Empty;
    public string OutputIngestionBalancedContainers { get; set; } = string.Empty;
}
