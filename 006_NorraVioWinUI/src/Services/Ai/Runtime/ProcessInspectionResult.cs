/*
 * Kind of one process query's outcome, with value or failure details.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed record ProcessInspectionResult<T>(
    ProcessInspectionResultKind Kind,
    T? Value = default,
    int? NativeError = null,
    string? FailureType = null);
