/*
 * Pairs a prepared material segment with a numeric ranking score.
 */
namespace NorraVio.WinUI.Models;

public sealed class RankedPreparedSegment
{
    public PreparedMaterialSegment Segment { get; set; } = new();
    public double Score { get; set; }
}
