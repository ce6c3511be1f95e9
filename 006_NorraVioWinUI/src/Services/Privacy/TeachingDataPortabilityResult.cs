namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Code holds a TeachingDataTransferCodes value such as Exported or WrongPassword.
/// </summary>
public sealed record TeachingDataPortabilityResult(bool Success, string Code, string Message);
