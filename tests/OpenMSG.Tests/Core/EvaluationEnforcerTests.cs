/*
 * Tests the evaluation-period enforcer against two marker files in a temporary folder that each
 * test owns, passing chosen clock times to Evaluate instead of reading the real clock. Each call
 * builds a fresh enforcer over the same marker paths, so one evaluation passes state to a later
 * one only through the files. xUnit makes a new instance for each test, so each test gets its own
 * folder, and Dispose deletes it.
 */
using System.Globalization;
using OpenMSG.Core;

namespace OpenMSG.Tests.Core;

public sealed class EvaluationEnforcerTests : IDisposable
{
    /// <summary>
    /// A fixed UTC start, so every expected instant is an exact offset from it.
    /// </summary>
    private static readonly DateTimeOffset Day0 = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    private readonly string _dir = Directory.CreateTempSubdirectory("openmsg-eval-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The two markers sit in subfolders that do not exist before the first Evaluate, so that call
    /// has to create them before the markers can be read back.
    /// </summary>
    private string[] Markers => [Path.Combine(_dir, "local", "evaluation.dat"), Path.Combine(_dir, "roaming", "evaluation.dat")];

    /// <summary>
    /// A new enforcer per call, so nothing but the marker files carries over between evaluations.
    /// </summary>
    private EvaluationStatus EvaluateOn(DateTimeOffset now) => new EvaluationEnforcer(Markers).Evaluate(now);

    [Fact]
    public void FirstRunStartsTheEvaluationInEveryMarker()
    {
        var status = EvaluateOn(Day0);

        Assert.False(status.IsExpired);
        // The period is 14 days, so at the start instant the expiry is Day0 plus 14 days and the
        // full 14 days remain.
        Assert.Equal(Day0.AddDays(14), status.ExpiresOn);
        Assert.Equal(TimeSpan.FromDays(14), status.Remaining);
        // Every marker stores the start instant as text that parses with the invariant culture.
        Assert.All(Markers, path => Assert.Equal(Day0, DateTimeOffset.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void MidPeriodCountsDownAndExpiresOnDayFourteen()
    {
        EvaluateOn(Day0);

        var middle = EvaluateOn(Day0.AddDays(5).AddHours(3));
        Assert.False(middle.IsExpired);
        // At Day0 + 5 days 3 hours, 14 days minus 5 days 3 hours leaves 8 days 21 hours, written
        // here as 9 days minus 3 hours.
        Assert.Equal(TimeSpan.FromDays(9) - TimeSpan.FromHours(3), middle.Remaining);

        // The end is exclusive: one second before Day0 + 14 days the period is still active, and
        // exactly at that instant it has expired.
        Assert.False(EvaluateOn(Day0.AddDays(14).AddSeconds(-1)).IsExpired);
        var expired = EvaluateOn(Day0.AddDays(14));
        Assert.True(expired.IsExpired);
        Assert.Equal(Day0.AddDays(14), expired.ExpiresOn);
    }

    [Fact]
    public void RemovingOneMarkerDoesNotRestartAndEarliestWins()
    {
        EvaluateOn(Day0);
        File.Delete(Markers[0]);
        // The surviving marker is backdated 20 days, in round-trip "o" format.
        File.WriteAllText(Markers[1], Day0.AddDays(-20).ToString("o", CultureInfo.InvariantCulture));

        var status = EvaluateOn(Day0.AddDays(1));

        Assert.True(status.IsExpired);
        // The earliest start wins: Day0 − 20 + 14 gives Day0 − 6, which is already past at Day0 +
        // 1.
        Assert.Equal(Day0.AddDays(-6), status.ExpiresOn);
        // The deleted marker is rewritten with the surviving marker's text and is not restarted
        // from the current time.
        Assert.Equal(File.ReadAllText(Markers[1]), File.ReadAllText(Markers[0]));
    }

    [Fact]
    public void ClockSetBackBeforeTheRecordedStartCountsAsExpiredWithoutDate()
    {
        EvaluateOn(Day0);

        var status = EvaluateOn(Day0.AddDays(-10));

        Assert.True(status.IsExpired);
        Assert.Null(status.ExpiresOn);
        // Setting the clock back does not overwrite the recorded start.
        Assert.All(Markers, path => Assert.Equal(Day0, DateTimeOffset.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void UnreadableMarkerCountsAsExpiredWithoutDate()
    {
        EvaluateOn(Day0);
        // One corrupt marker is enough to report expiry, even though the other marker still holds
        // a valid date.
        File.WriteAllText(Markers[1], "not a date");

        var status = EvaluateOn(Day0.AddDays(1));

        Assert.True(status.IsExpired);
        Assert.Null(status.ExpiresOn);
    }

    [Fact]
    public void NoWritableMarkerCountsAsExpiredWithoutDate()
    {
        // A file stands where each marker's folder should be, so no marker can be written.
        string blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "");

        // Both markers lie under a regular file, so their folder cannot be created, and storage
        // that cannot be written counts as expired with no date.
        var status = new EvaluationEnforcer([Path.Combine(blocker, "a.dat"), Path.Combine(blocker, "b.dat")]).Evaluate(Day0);

        Assert.True(status.IsExpired);
        Assert.Null(status.ExpiresOn);
    }
}
