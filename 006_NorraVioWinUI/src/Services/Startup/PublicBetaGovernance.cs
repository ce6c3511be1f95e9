/*
 * Enforces a time-limited public-beta channel. PublicBetaGuard.Validate reads the local clock and
 * a persisted observation and combines them with what it already saw in this process. From that it
 * detects expiry or a clock set backwards, and it stores the newest observation through the store.
 * PublicBetaEntitlementService returns the guard's free entitlement on the beta channel and defers
 * to a production entitlement service on other channels. FileBetaObservationStore merges each
 * write with the stored value, so recorded times and the expired flag never move backwards.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record PublicBetaPolicy(ReleaseChannel Channel)
{
    public const string Provider = "PublicBeta";
    public const string StatusText = "FREE — Public Beta · Valid through November 15, 2026";

    public static PublicBetaPolicy Current { get; } = new(ReleaseChannel.PublicBeta);
    public bool IsPublicBeta => Channel == ReleaseChannel.PublicBeta;
    public DateOnly ValidThrough => new(2026, 11, 15);
}

public sealed class SystemBetaClock : IBetaClock
{
    public DateTimeOffset LocalNow => DateTimeOffset.Now;
}

public sealed record BetaObservation(DateTimeOffset LastSeenUtc, DateOnly LastSeenLocalDate, bool Expired);

public sealed class FileBetaObservationStore : IBetaObservationStore
{
    private string _path;

    public FileBetaObservationStore(string path)
    {
        _path = path;
    }

    public BetaObservation? Read()
    {
        if (!File.Exists(_path)) return null;
        return JsonSerializer.Deserialize<BetaObservation>(File.ReadAllText(_path)) ?? throw new InvalidDataException("Empty beta observation.");
    }

    public void Write(BetaObservation observation)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // While this handle is held, another writer opening the same lock file fails instead of
        // interleaving with the read-merge-write below.
        using var _ = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var existing = Read();
        // The merge keeps the later UTC time and the later local date. An expired flag, once set,
        // stays set: stored expired=true plus incoming false stays true.
        if (existing is not null)
            observation = new BetaObservation(
                existing.LastSeenUtc > observation.LastSeenUtc ? existing.LastSeenUtc : observation.LastSeenUtc,
                existing.LastSeenLocalDate > observation.LastSeenLocalDate ? existing.LastSeenLocalDate : observation.LastSeenLocalDate,
                existing.Expired || observation.Expired);
        // Writing to a side file and moving it over the target replaces the stored observation in
        // one step.
        var pending = _path + ".pending";
        File.WriteAllText(pending, JsonSerializer.Serialize(observation));
        File.Move(pending, _path, true);
    }
}

public sealed record BetaValidity(bool MayUseApplication, bool Expired, bool ClockRollback, string? Failure = null);

public sealed class PublicBetaGuard
{
    /// <summary>
    /// A current UTC time up to five minutes earlier than the latest known one is tolerated.
    /// Anything further back counts as rollback.
    /// </summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);
    private PublicBetaPolicy _policy;
    private IBetaClock _clock;
    private IBetaObservationStore _store;
    private Action<string>? _log;
    private readonly object _gate;
    private BetaObservation? _known;
    /// <summary>
    /// The field is only ever set, never cleared, so once blocked, every later Validate on this
    /// instance denies use.
    /// </summary>
    private bool _blocked;
    private string? _failure;

    public PublicBetaGuard(PublicBetaPolicy policy, IBetaClock clock, IBetaObservationStore store, Action<string>? log = null)
    {
        _policy = policy;
        _clock = clock;
        _store = store;
        _log = log;
        _gate = new object();
    }

    public PublicBetaPolicy Policy => _policy;

    public BetaValidity Validate()
    {
        // Non-beta channels are always allowed, without reading the clock or the store.
        if (!_policy.IsPublicBeta) return new(true, false, false);
        lock (_gate)
        {
            try
            {
                var local = _clock.LocalNow;
                var utc = local.ToUniversalTime();
                var date = DateOnly.FromDateTime(local.DateTime);
                var persisted = _store.Read();
                // A stored observation with default fields is treated as corrupt. The exception
                // lands in the catch below, which blocks the guard.
                if (persisted is not null && (persisted.LastSeenUtc == default || persisted.LastSeenLocalDate == default))
                    throw new InvalidDataException("Incomplete beta observation.");
                var knownUtc = Max(_known?.LastSeenUtc, persisted?.LastSeenUtc);
                var knownDate = Max(_known?.LastSeenLocalDate, persisted?.LastSeenLocalDate);
                // With a known time of 12:00 UTC, a current 11:56 is accepted and 11:54 is
                // rollback.
                var rollback = knownUtc is not null && utc < knownUtc.Value - RollbackTolerance;
                // Expiry is sticky. Setting the clock back cannot undo it, because knownDate still
                // holds the latest local date ever seen.
                var expired = _known?.Expired == true || persisted?.Expired == true || date > _policy.ValidThrough || knownDate > _policy.ValidThrough;
                _blocked |= expired || rollback;
                // The observation keeps the highest time and date seen, so a rolled-back clock
                // does not lower the stored high-water mark. Only expiry is recorded in it, not
                // rollback.
                var observation = new BetaObservation(
                    Max(knownUtc, utc)!.Value,
                    Max(knownDate, date)!.Value,
                    expired);
                _known = observation;
                // Record equality skips the write when nothing changed.
                if (persisted != observation) _store.Write(observation);
                _log?.Invoke($"public-beta result={(_blocked ? "blocked" : "valid")} expired={expired} rollback={rollback}");
                return new(!_blocked, expired, rollback, _failure);
            }
            catch (Exception ex)
            {
                // Any failure, including store read, write or parse errors, blocks this guard for
                // good. The message set here is returned by every later Validate as well.
                _blocked = true;
                _failure = "Beta validity could not be verified because local beta state is unavailable. Please check access to the application's local settings and restart.";
                _log?.Invoke("public-beta state-unavailable error=" + ex.GetType().Name);
                return new(false, _known?.Expired ?? false, false, _failure);
            }
        }
    }

    public EntitlementSnapshot GetEntitlement()
    {
        var validity = Validate();
        // Status is Expired whenever use is denied, even when the cause is rollback or unavailable
        // state rather than the date.
        return EntitlementSnapshot.Free(PublicBetaPolicy.Provider) with
        {
            Status = validity.MayUseApplication ? EntitlementStatus.Active : EntitlementStatus.Expired,
            PerpetualUse = false,
            IsSignatureValid = false,
            EntitlementFamily = PublicBetaPolicy.Provider,
            BetaValidThrough = _policy.ValidThrough,
            SafeFailureCategory = validity.MayUseApplication ? null : "PublicBetaBlocked"
        };
    }

    /// <summary>
    /// Null stands for unknown, so any non-null value wins over it: Max(null, t) is t.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? left, DateTimeOffset? right) => left is not null && (right is null || left > right) ? left : right;
    private static DateOnly? Max(DateOnly? left, DateOnly? right) => left is not null && (right is null || left > right) ? left : right;
}

public sealed class PublicBetaEntitlementService : IEntitlementService
{
    private PublicBetaGuard _guard;
    private Func<IEntitlementService> _production;

    public PublicBetaEntitlementService(
        PublicBetaGuard guard, Func<IEntitlementService> production)
    {
        _guard = guard;
        _production = production;
    }

    public Task<EntitlementSnapshot> EvaluateAsync(
        CancellationToken cancellationToken = default)
    {
        // The production factory is called on each evaluation, and only off the beta channel.
        return !_guard.Policy.IsPublicBeta
            ? _production().EvaluateAsync(cancellationToken)
            : Task.FromResult(_guard.GetEntitlement());
    }
}
