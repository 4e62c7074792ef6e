/*
 * Tracks whether a newer release of the add-in exists. ReleasesSession reads a saved ReleaseState
 * from the store when it is built, CheckAsync asks the API at most once per interval and saves
 * what it gets, and Notice and IsNewest compare the stored latest version with the running one.
 * Dismissing records the version shown, which keeps the notice hidden until a different version
 * arrives.
 */
using System.Text.Json;

namespace Obtalix.Core.Online;

public sealed record ReleaseInfo(
    string Version,
    DateTimeOffset? ReleasedAt,
    string? MinRevit,
    IReadOnlyList<string> Notes,
    string PageUrl)
{
    public string? PackageUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? Signature { get; init; }
    public long Size { get; init; }
}

/// <summary>
/// Saved between runs: when the last successful check happened, what it returned, and the version
/// string the user dismissed.
/// </summary>
public sealed record ReleaseState(
    DateTimeOffset? CheckedAt,
    ReleaseInfo? Latest,
    string? Dismissed);

public sealed class ReleasesSession
{
    static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    readonly IReleaseApi _api;
    readonly Func<string?> _token;
    readonly IReleaseStore _store;
    readonly Func<DateTimeOffset> _now;
    ReleaseState _state;

    public ReleasesSession(IReleaseApi api, Func<string?> token, IReleaseStore store,
        string current, Func<DateTimeOffset>? now = null)
    {
        _api = api;
        _token = token;
        _store = store;
        Current = current;
        // The clock can be injected so the 24-hour spacing can be driven without waiting.
        _now = now ?? (() => DateTimeOffset.Now);
        _state = store.Read();
    }

    public event Action? Changed;

    public string Current { get; }

    // Fires at most once every 24 hours, and never without a token — an
    // unauthenticated machine is by definition not someone we have to tell
    public async Task CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // A check at 09:00 makes calls before 09:00 the next day return early unless force is set;
        // a state with no CheckedAt always goes on to check.
        if (!force && _state.CheckedAt is { } at && _now() - at < Interval)
            return;

        var token = _token();
        if (token == null)
            return;

        try
        {
            var result = await _api.LatestReleaseAsync(token, cancellationToken);
            // A failed result leaves CheckedAt unchanged, so the next call tries again instead of
            // waiting a day.
            if (!result.Ok)
                return;

            _state = _state with { CheckedAt = _now(), Latest = result.Value };
            _store.Save(_state);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or JsonException)
        {
        }
    }

    // null once dismissed for this version, or while the add-in is current
    public ReleaseInfo? Notice
    {
        get
        {
            var latest = _state.Latest;
            // Dismissal compares version strings exactly, so a later release shows the notice
            // again.
            return latest != null && IsNewer(Current, latest.Version) && latest.Version != _state.Dismissed
                ? latest
                : null;
        }
    }

    public bool IsNewest
    {
        get
        {
            var latest = _state.Latest;
            // False when nothing has been fetched yet, even if the add-in is current.
            return latest != null && !IsNewer(Current, latest.Version);
        }
    }

    public void Dismiss()
    {
        if (Notice is not { } notice)
            return;

        _state = _state with { Dismissed = notice.Version };
        _store.Save(_state);
        Changed?.Invoke();
    }

    /// <summary>
    /// Version compares parts as numbers, so "1.10" is newer than "1.2". Either string failing to
    /// parse, such as a single part like "2", gives false.
    /// </summary>
    public static bool IsNewer(string current, string latest) =>
        Version.TryParse(current, out var a) && Version.TryParse(latest, out var b) && b > a;
}
