/*
 * Role of a prepared material segment. PreparedMaterialSegment defaults to ContentSource, and
 * Exclude is the last role.
 */
namespace NorraVio.WinUI.Models;

public enum PreparedSegmentRole
{
    ContentSource,
    TeachingContent,
    MethodGuidance,
    Example,
    ExistingExercise,
    Solution,
    References,
    Metadata,
    Exclude
}
