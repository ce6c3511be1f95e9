/*
 * Immutable record of one source representation prepared for a prompt: its text, provenance label,
 * review state, readiness and truncation flags, warnings and safety blockers.
 */
namespace NorraVio.WinUI.Models;

public sealed record ResolvedTeacherSourceRepresentation(
    string ContextItemId,
    string RepresentationId,
    SourceRepresentationKind Kind,
    SourceRepresentationReviewState ReviewState,
    string Text,
    string ProvenanceLabel,
    bool IsPromptReady,
    bool WasTruncated,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> SafetyBlockers);
