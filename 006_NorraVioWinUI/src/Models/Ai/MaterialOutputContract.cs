/*
 * Immutable record stating, for one pedagogical role, which output variants a material supports
 * and which are enabled, plus follow-up actions and a resolution reason. It compares by value.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed record MaterialOutputContract(
    ArtifactPedagogicalRole PedagogicalRole,
    bool RequiresStudentResponse,
    bool SupportsSolution,
    bool SupportsTeacherVersion,
    bool SupportsDidacticRemarks,
    bool SupportsFocus,
    bool CanCreateTaskFromArtifact,
    bool StudentVersionEnabled,
    bool SolutionEnabled,
    bool TeacherVersionEnabled,
    bool DidacticRemarksEnabled,
    bool FocusEnabled,
    bool FocusVisibleToStudents,
    IReadOnlyList<string> SuggestedFollowUpActions,
    string ResolutionReason);
