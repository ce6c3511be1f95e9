namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// CooldownUntilUtc defaults to null when no cooldown end is given.
/// </summary>
public sealed record ProtectedContentUnlockResult(bool Success, string Code, string Message, DateTimeOffset? CooldownUntilUtc = null);
