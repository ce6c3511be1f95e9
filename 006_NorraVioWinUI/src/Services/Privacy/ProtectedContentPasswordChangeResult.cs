namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Code is a stable key such as ProtectedContent.PasswordChanged.
/// </summary>
public sealed record ProtectedContentPasswordChangeResult(bool Success, string Code, string Message);
