/*
 * Immutable recovery journal entry: an operation and its stage, required timestamps, a JSON
 * payload and a status.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record StartupRecoveryJournalEntry
{
    public required string JournalId { get; init; }
    public required string OperationKind { get; init; }
    public required string Stage { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset UpdatedUtc { get; init; }
    /// <summary>
    /// Defaults to an empty JSON object when no payload is given.
    /// </summary>
    public string RecoveryPayloadJson { get; init; } = "{}";
    public RecoveryJournalStatus Status { get; init; }
}
