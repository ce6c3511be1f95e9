
/*
 * Contract for beta sign-off evidence: Create builds a record for a scenario run, Record accepts
 * it with a teacher-confirmation flag, and Read returns the list.
 */
namespace NorraVio.WinUI.Services.Privacy;

public interface IBetaSignoffEvidenceService
{
    string EvidencePath { get; }
    IReadOnlyList<BetaSignoffEvidence> Read();
    void Record(BetaSignoffEvidence evidence, bool teacherConfirmed);
    BetaSignoffEvidence Create(string scenarioId, string scenarioVersion, string result, DateTimeOffset startedAtUtc, string? deviceProfile = null, string? safeFailureCode = null, string? teacherNote = null);
}
