using System.Globalization;

namespace OpenMSG.Core;

/// <summary>
/// The outcome of an evaluation check. <see cref="ExpiresOn"/> is null when the evaluation's
/// start could not be established.
/// </summary>
public readonly record struct EvaluationStatus(bool IsExpired, DateTimeOffset? ExpiresOn, TimeSpan Remaining);

/// <summary>
/// The 14-day evaluation period. It starts on first run and its start is recorded in every marker
/// file, so removing one marker does not restart it; later runs take the earliest start found.
/// The check never falls open: a marker that can't be read, no marker that can be written, or a
/// recorded start more than a day later than now (the clock was set back) counts as expired.
/// </summary>
public sealed class EvaluationEnforcer
{
    public const int EvaluationDays = 14;

    private readonly IReadOnlyList<string> _markerPaths;

    public EvaluationEnforcer(IReadOnlyList<string> markerPaths)
    {
        _markerPaths = markerPaths;
    }

    /// <summary>
    /// The marker files of this user, in more than one folder.
    /// </summary>
    public static IReadOnlyList<string> DefaultMarkerPaths() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenMSG", "evaluation.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OpenMSG", "evaluation.dat"),
    ];

    public EvaluationStatus Evaluate(DateTimeOffset now)
    {
        var expiredWithoutDate = new EvaluationStatus(true, null, TimeSpan.Zero);

        // The earliest recorded start is the start; only the first run, with no marker yet, starts
        // the period now. A start more than a day later than now means the clock was set back.
        DateTimeOffset? earliest = null;
        var found = new Dictionary<string, string>();
        foreach (string path in _markerPaths)
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                found[path] = File.ReadAllText(path).Trim();
                DateTimeOffset recordedStart = DateTimeOffset.ParseExact(found[path], "o", CultureInfo.InvariantCulture);
                earliest = earliest is { } e ? Min(e, recordedStart) : recordedStart;
            }
            catch (Exception)
            {
                return expiredWithoutDate;
            }
        }

        DateTimeOffset start = earliest ?? now;
        if (start > now.AddDays(1))
        {
            return expiredWithoutDate;
        }

        string recorded = start.ToString("o", CultureInfo.InvariantCulture);
        int held = 0;
        foreach (string path in _markerPaths)
        {
            try
            {
                if (found.GetValueOrDefault(path) != recorded)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                    File.WriteAllText(path, recorded);
                }

                held++;
            }
            catch (Exception)
            {
                // Another marker may still hold the start.
            }
        }

        if (held == 0)
        {
            return expiredWithoutDate;
        }

        DateTimeOffset expiresOn = start.AddDays(EvaluationDays);
        return now >= expiresOn
            ? new EvaluationStatus(true, expiresOn, TimeSpan.Zero)
            : new EvaluationStatus(false, expiresOn, expiresOn - now);
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;
}
