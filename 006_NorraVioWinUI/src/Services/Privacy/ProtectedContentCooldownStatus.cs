namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Reports an unlock cooldown and, when known, the time it ends.
/// </summary>
public sealed record ProtectedContentCooldownStatus(bool IsActive, int FailedAttemptCount, DateTimeOffset? CooldownUntilUtc);
