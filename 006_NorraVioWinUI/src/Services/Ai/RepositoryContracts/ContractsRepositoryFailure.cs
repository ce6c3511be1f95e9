/*
 * Carries a failure code and message; Stage and Category default to validation values unless an
 * initializer sets them.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsRepositoryFailure(
    ContractsRepositoryError Code,
    string SafeMessage)
{
    public string Stage { get; init; } = "Validation";
    public string? Category { get; init; } = "ContractValidationFailure";
    public int? HttpStatus { get; init; }
    public TimeSpan RemoteElapsed { get; init; }
    public string? SafeReason { get; init; }
}
