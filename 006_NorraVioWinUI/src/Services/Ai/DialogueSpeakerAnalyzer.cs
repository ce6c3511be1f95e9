/*
 * Two immutable data records: one speaker-and-utterance candidate, and an analysis result that
 * holds a list of those candidates beside dialogue flags, speaker lists, counts and warnings.
 */
namespace NorraVio.WinUI.Services.Ai;

public sealed record WhoSaysWhatCandidate(
    int ItemNumber,
    string SpeakerLabel,
    string Utterance,
    int SourceLineIndex,
    double Confidence,
    bool IsGenericSpeaker,
    bool IsInferredSpeaker);

/// <summary>
/// CandidateCount is stored separately rather than computed from WhoSaysWhatCandidates, so whoever
/// builds this record must keep the two consistent.
/// </summary>
public sealed record DialogueSpeakerAnalysisResult(
    bool HasDialogue,
    string SpeakerCueMode,
    IReadOnlyList<string> DetectedSpeakers,
    int SpeakerTurnCount,
    IReadOnlyList<string> SpeakerTurnExamples,
    bool CanCreateWhoSaysWhat,
    bool NeedsGenericSpeakerLabels,
    IReadOnlyList<string> SuggestedSpeakerLabels,
    IReadOnlyList<WhoSaysWhatCandidate> WhoSaysWhatCandidates,
    int CandidateCount,
    bool CanBuildDeterministicWhoSaysWhat,
    string DeterministicFallbackWarning,
    string Warning,
    string DebugSummary);
