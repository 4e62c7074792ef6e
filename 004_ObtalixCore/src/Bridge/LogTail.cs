using System.Globalization;

namespace Obtalix.Core.Bridge;

/// <summary>
/// Reads lines of a log and tells what is new since a given time.
///
/// Every record starts with the same stamp:
/// <code>2026-05-08 23:41:30.176 [INF] MainViewModel: project switched</code>
/// Lines WITHOUT it continue the record above, so a stack trace is one record
/// rather than forty.
/// </summary>
public static class LogTail
{
    /// <summary>
    /// The stamp is exactly 23 characters, so the level bracket must open at index 24 and the
    /// shortest accepted line is 29 characters.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public sealed record Entry(DateTime Time, string Level, string Text);

    public static IReadOnlyList<Entry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<Entry>();
        foreach (var line in lines)
        {
            // Lines before the first stamped record are dropped, since there is no record to join
            // them to.
            if (TryStamp(line, out var time, out var level))
            {
                entries.Add(new Entry(time, level, line));
            }
            else if (entries.Count > 0)
            {
                // Belongs to the record above it.
                entries[^1] = entries[^1] with { Text = entries[^1].Text + "\n" + line };
            }
        }
        return entries;
    }

    public static IReadOnlyList<Entry> Filter(IEnumerable<string> lines,
                                              DateTime? since = null,
                                              string? contains = null,
                                              string? minLevel = null,
                                              int max = 100)
    {
        // An unknown or missing minLevel ranks 0, so it filters nothing out.
        var floor = Rank(minLevel);
        // TakeLast keeps the newest matches, and a max of zero or less still returns one entry.
        return Parse(lines)
            .Where(e => !since.HasValue || e.Time > since)
            .Where(e => string.IsNullOrEmpty(contains)
                     || e.Text.Contains(contains, StringComparison.OrdinalIgnoreCase))
            .Where(e => Rank(e.Level) >= floor)
            .TakeLast(Math.Max(1, max))
            .ToList();
    }

    /// <summary>The newest stamp there is — what a client keeps as its cursor.</summary>
    public static DateTime? Last(IEnumerable<string> lines) => Parse(lines).LastOrDefault()?.Time;

    /// <summary>
    /// Unrecognised levels rank 0 and so pass only a filter set at the lowest level.
    /// </summary>
    private static int Rank(string? level)
        => level?.Trim().ToUpperInvariant() switch
        {
            "VRB" or "VERBOSE" => 0,
            "DBG" or "DEBUG" => 1,
            "INF" or "INFO" or "INFORMATION" => 2,
            "WRN" or "WARNING" or "WARN" => 3,
            "ERR" or "ERROR" => 4,
            "FTL" or "FATAL" => 5,
            _ => 0,
        };

    private static bool TryStamp(string line, out DateTime time, out string level)
    {
        time = default;
        level = string.Empty;
        // A cheap shape check runs first so that continuation lines never reach the date parser.
        if (line.Length < StampFormat.Length + 6 || line[StampFormat.Length] != ' ' || line[StampFormat.Length + 1] != '[')
        {
            return false;
        }
        if (!DateTime.TryParseExact(line[..StampFormat.Length], StampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
        {
            return false;
        }
        // The search starts after the '[' so a ']' inside the stamp can never close the level.
        var close = line.IndexOf(']', StampFormat.Length + 2);
        if (close < 0)
        {
            return false;
        }
        level = line[(StampFormat.Length + 2)..close];
        return true;
    }
}
