/*
 * Immutable snapshot of student and differentiation-support counts, their summary text, its hash
 * and an update time.
 */
namespace NorraVio.Repositories;

public sealed record StudentProfileAggregateSummary(
    int StudentCount,
    int DifferentiationSupportCount,
    string DifferentiationSummary,
    string SummaryHash,
    DateTime UpdatedAtUtc);
