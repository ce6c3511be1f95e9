/*
 * PreparedMaterialSegment starts each segment as Proposed, which is value 0; Published is the only
 * other state.
 */
namespace NorraVio.WinUI.Models;

public enum PreparedSegmentReviewState
{
    Proposed,
    Published
}
