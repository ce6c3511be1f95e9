/*
 * Tracks whether protected content is locked and throttles wrong password attempts with persisted
 * cooldowns. The constructor takes its starting state from the access service and loads failure
 * metadata from a JSON file stored beside the access configuration. The constructor, the status
 * call and the unlock call run Normalize first, so stale counts and expired or overlong cooldowns
 * are cleared before any decision. One lock guards all state, and StateChanged is raised while
 * that lock is held.
 */
#nullable enable
using System.Text.Json;

namespace NorraVio.WinUI.Services.Privacy;

public sealed class ProtectedContentSessionService : IProtectedContentSessionService
{
    private readonly IProtectedContentAccessService _access;
    private readonly object _gate = new();
    private readonly string _cooldownPath;
    private readonly System.TimeProvider _clock;
    /// <summary>
    /// Failure metadata, changed only under _gate after construction and written to disk by Save
    /// after each change.
    /// </summary>
    private CooldownMetadata _metadata = new();
    private ProtectedContentSessionState _state;

    public ProtectedContentSessionService(IProtectedContentAccessService access, System.TimeProvider? clock = null)
    {
        _access = access;
        _clock = clock ?? System.TimeProvider.System;
        // The cooldown file sits beside the access configuration, with ".cooldown" appended to its
        // path.
        _cooldownPath = ProtectedContentAccessService.GetDefaultConfigurationPath() + ".cooldown";
        Directory.CreateDirectory(Path.GetDirectoryName(_cooldownPath)!);
        _metadata = Load();
        // Corruption takes priority over configuration; the session never starts Unlocked.
        _state = access.IsConfigurationCorrupted ? ProtectedContentSessionState.Unavailable : access.IsPasswordConfigured ? ProtectedContentSessionState.Locked : ProtectedContentSessionState.PasswordNotConfigured;
        // Runs after _state is set; the starting state is never Cooldown, so this only trims
        // loaded metadata and raises no event.
        Normalize();
    }

    public ProtectedContentSessionState CurrentState { get { lock (_gate) return _state; } }
    public event EventHandler<ProtectedContentSessionChangedEventArgs>? StateChanged;

    public Task<ProtectedContentCooldownStatus> GetCooldownStatusAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            Normalize();
            var now = _clock.GetUtcNow();
            // The cooldown counts as active only if it ends strictly after now; Normalize has just
            // cleared any that already ended.
            return Task.FromResult(new ProtectedContentCooldownStatus(_metadata.CooldownUntilUtc > now, _metadata.FailedAttemptCount, _metadata.CooldownUntilUtc));
        }
    }

    public Task LockAsync(ProtectedContentLockReason reason, CancellationToken cancellationToken = default)
    {
        // A non-null reason makes SetState raise the event even when the state is already Locked.
        lock (_gate) { _access.Lock(); SetState(_access.IsPasswordConfigured ? ProtectedContentSessionState.Locked : ProtectedContentSessionState.PasswordNotConfigured, reason, "ProtectedContent.SessionRelocked"); }
        return Task.CompletedTask;
    }

    public Task<ProtectedContentUnlockResult> UnlockAsync(string password, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            Normalize();
            var now = _clock.GetUtcNow();
            if (_access.IsConfigurationCorrupted) { SetState(ProtectedContentSessionState.Unavailable, null, "ProtectedContent.VerifierCorrupt"); return Task.FromResult(new ProtectedContentUnlockResult(false, "ProtectedContent.VerifierCorrupt", "The password configuration is damaged.")); }
            if (!_access.IsPasswordConfigured) { SetState(ProtectedContentSessionState.PasswordNotConfigured, null, "ProtectedContent.PasswordNotConfigured"); return Task.FromResult(new ProtectedContentUnlockResult(true, "ProtectedContent.PasswordNotConfigured", "No password is configured.")); }
            // Checked before the password is verified, so even a correct password is refused until
            // the cooldown ends.
            if (_metadata.CooldownUntilUtc is { } until && until > now) { SetState(ProtectedContentSessionState.Cooldown, null, "ProtectedContent.CooldownActive"); return Task.FromResult(new ProtectedContentUnlockResult(false, "ProtectedContent.CooldownActive", "Too many unsuccessful attempts. Try again later.", until)); }
            // Success replaces the metadata with a fresh instance, which zeroes the failure count
            // and clears both timestamps.
            if (_access.TryUnlock(password)) { _metadata = new CooldownMetadata(); Save(); SetState(ProtectedContentSessionState.Unlocked, null, "ProtectedContent.Unlocked"); return Task.FromResult(new ProtectedContentUnlockResult(true, "ProtectedContent.Unlocked", "Protected content unlocked.")); }
            _metadata.FailedAttemptCount++;
            _metadata.LastFailedAttemptUtc = now;
            // Example: the 4th failure gives zero delay, no cooldown and state Locked; the 5th
            // sets a cooldown 30 seconds ahead and state Cooldown.
            var delay = Delay(_metadata.FailedAttemptCount);
            _metadata.CooldownUntilUtc = delay == TimeSpan.Zero ? null : now + delay;
            Save();
            var state = delay == TimeSpan.Zero ? ProtectedContentSessionState.Locked : ProtectedContentSessionState.Cooldown;
            SetState(state, null, delay == TimeSpan.Zero ? "ProtectedContent.InvalidPassword" : "ProtectedContent.CooldownActive");
            return Task.FromResult(new ProtectedContentUnlockResult(false, delay == TimeSpan.Zero ? "ProtectedContent.InvalidPassword" : "ProtectedContent.CooldownActive", delay == TimeSpan.Zero ? "The password was not correct." : "Too many unsuccessful attempts. Try again later.", _metadata.CooldownUntilUtc));
        }
    }

    /// <summary>
    /// Maps the failure count to a wait: below 5 none, 5 gives 30 s, 6–7 one minute, 8–9 two
    /// minutes, 10 or more five minutes.
    /// </summary>
    private static TimeSpan Delay(int n) => n switch { < 5 => TimeSpan.Zero, 5 => TimeSpan.FromSeconds(30), 6 or 7 => TimeSpan.FromMinutes(1), 8 or 9 => TimeSpan.FromMinutes(2), _ => TimeSpan.FromMinutes(5) };

    private void Normalize()
    {
        var now = _clock.GetUtcNow();
        // Thirty minutes without a failure resets the count, so the next failures start again from
        // no delay.
        if (_metadata.LastFailedAttemptUtc is { } last && now - last > TimeSpan.FromMinutes(30))
        {
            _metadata.FailedAttemptCount = 0;
            if (_metadata.CooldownUntilUtc is { } expired && expired <= now) { _metadata.CooldownUntilUtc = null; if (_state == ProtectedContentSessionState.Cooldown) SetState(ProtectedContentSessionState.Locked, null, "ProtectedContent.Locked"); }
            Save();
        }
        // Caps any cooldown at five minutes from now; a stored value an hour ahead is cut back to
        // now plus five minutes.
        if (_metadata.CooldownUntilUtc is { } future && future > now + TimeSpan.FromMinutes(5))
        {
            _metadata.CooldownUntilUtc = now + TimeSpan.FromMinutes(5);
            Save();
        }
        // An ended cooldown is removed, and a session in Cooldown drops back to Locked.
        if (_metadata.CooldownUntilUtc is { } expired2 && expired2 <= now)
        {
            _metadata.CooldownUntilUtc = null;
            if (_state == ProtectedContentSessionState.Cooldown) SetState(ProtectedContentSessionState.Locked, null, "ProtectedContent.Locked");
            Save();
        }
    }

    private CooldownMetadata Load()
    {
        // A missing, unreadable or unparsable file, or JSON null, yields fresh metadata with a
        // zero count.
        try { return File.Exists(_cooldownPath) ? JsonSerializer.Deserialize<CooldownMetadata>(File.ReadAllText(_cooldownPath)) ?? new() : new(); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (IOException) { return new(); }
        catch (JsonException) { return new(); }
    }
    /// <summary>
    /// Write errors are swallowed; the in-memory metadata still governs this session.
    /// </summary>
    private void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(_cooldownPath)!); File.WriteAllText(_cooldownPath, JsonSerializer.Serialize(_metadata)); } catch { } }
    /// <summary>
    /// Skips the event only when the state is unchanged and no reason is given; handlers run inside
    /// the caller's lock.
    /// </summary>
    private void SetState(ProtectedContentSessionState state, ProtectedContentLockReason? reason, string code) { if (_state == state && reason is null) return; _state = state; StateChanged?.Invoke(this, new(state, reason, code)); }
    private sealed class CooldownMetadata { public int FailedAttemptCount { get; set; } public DateTimeOffset? LastFailedAttemptUtc { get; set; } public DateTimeOffset? CooldownUntilUtc { get; set; } public int CooldownPolicyVersion { get; set; } = 1; }
}
