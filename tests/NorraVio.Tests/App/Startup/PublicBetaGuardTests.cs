/*
 * Drives PublicBetaGuard with a settable clock and a file-backed observation store under a temp
 * folder. Each Guard call builds a new guard over the same observation file, which models a new
 * run of the app, so anything carried between runs lives in that file. The tests cover the
 * policy's last day, backward clock moves, a block that persists, and unreadable observation
 * files.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

public sealed class PublicBetaGuardTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-beta-" + Guid.NewGuid().ToString("N"));
    private string ObservationPath => Path.Combine(_folder, "Application", "public-beta-observation.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Both times fall on the same UTC date (22:30 and 23:30 UTC) but on different local dates, so
    /// only a check on the local date can tell them apart.
    /// </summary>
    [Theory]
    [InlineData("2026-11-15T23:30:00+01:00", true)]
    [InlineData("2026-11-16T00:30:00+01:00", false)]
    public void Validate_AllowsThroughTheLastDayAndBlocksAfterIt(string localNow, bool allowed)
    {
        var guard = Guard(new TestClock(DateTimeOffset.Parse(localNow)));

        var validity = guard.Validate();
        var entitlement = guard.GetEntitlement();

        Assert.Equal(allowed, validity.MayUseApplication);
        Assert.Equal(!allowed, validity.Expired);
        Assert.Equal(allowed, entitlement.AllowsNormalLocalUse);
        Assert.Equal(allowed ? EntitlementStatus.Active : EntitlementStatus.Expired, entitlement.Status);
    }

    [Fact]
    public void Validate_BlocksANewRunWhoseClockWasMovedBack()
    {
        var clock = new TestClock(new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero));
        Assert.True(Guard(clock).Validate().MayUseApplication);

        // A four-minute step back is still accepted, while the further hour back is refused and
        // flagged as a rollback.
        clock.LocalNow = clock.LocalNow.AddMinutes(-4);
        Assert.True(Guard(clock).Validate().MayUseApplication);

        clock.LocalNow = clock.LocalNow.AddHours(-1);
        var validity = Guard(clock).Validate();

        Assert.False(validity.MayUseApplication);
        Assert.True(validity.ClockRollback);
    }

    [Fact]
    public void Validate_StaysBlockedOnceExpiredEvenAfterTheClockIsCorrected()
    {
        var clock = new TestClock(new DateTimeOffset(2026, 11, 20, 9, 0, 0, TimeSpan.Zero));
        var guard = Guard(clock);
        Assert.False(guard.Validate().MayUseApplication);

        // Moving the clock back two minutes lifts the block neither on the same guard nor on a
        // fresh guard over the same file.
        clock.LocalNow = new DateTimeOffset(2026, 11, 20, 8, 58, 0, TimeSpan.Zero);
        Assert.False(guard.Validate().MayUseApplication);
        Assert.True(Guard(clock).Validate().Expired);
    }

    /// <summary>
    /// The second case parses as JSON but holds default timestamps, and the guard must block on it
    /// with a Failure set, just as for text that does not parse.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"LastSeenUtc\":\"0001-01-01T00:00:00+00:00\",\"LastSeenLocalDate\":\"0001-01-01\",\"Expired\":false}")]
    public void Validate_BlocksOnADamagedObservationFile(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ObservationPath)!);
        File.WriteAllText(ObservationPath, content);

        var validity = Guard(new TestClock(new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero))).Validate();

        Assert.False(validity.MayUseApplication);
        Assert.NotNull(validity.Failure);
    }

    private PublicBetaGuard Guard(IBetaClock clock) =>
        new(PublicBetaPolicy.Current, clock, new FileBetaObservationStore(ObservationPath));

    /// <summary>
    /// LocalNow is settable so one clock can be moved between runs of different guards.
    /// </summary>
    private sealed class TestClock(DateTimeOffset localNow) : IBetaClock
    {
        public DateTimeOffset LocalNow { get; set; } = localNow;
    }
}
