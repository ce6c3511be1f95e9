/*
 * Bundles integer counts, boolean flags and a format string into one immutable value, so a set of
 * shape measurements can be passed or compared as a unit.
 */
using NorraVio.Domain;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// As a positional record, equality compares all seventeen members by value; each property is
/// init-only, so altering one means a with expression producing a copy.
/// </summary>
public sealed record WhoSaysWhatShapeMetrics(
    int StudentItemCount,
    int QuoteItemCount,
    int QuiDitItemCount,
    int WhoSaysItemCount,
    int StatementMatchingItemCount,
    int NumberedUtteranceCount,
    int SolutionMappingCount,
    int SpeakerChoiceCount,
    bool InstructionPresent,
    bool InstructionLedUtteranceListDetected,
    bool AcceptedByInstructionLedFormat,
    bool HasValidStudentItems,
    bool HasSolutionMappings,
    bool HasAnswerLeakage,
    int OrdinaryQuestionCount,
    string DetectedFormat,
    bool AcceptedByDetector)
{
}
