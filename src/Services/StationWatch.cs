using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BravoTra.Diagnostics;
using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>
/// Watches the stations of a list and raises <see cref="Checked"/> with what each one
/// is playing, for as long as the watch is running.
///
/// Fed from whatever list is open (<see cref="Set"/>); a station that goes away is dropped
/// from it. A station is checked at most once every 60 seconds, one stream per host and
/// four at once at most, and at an ever-longer pause where a host will not answer.
///
/// What this reads, when it checks, is the station's status page where it has one, and
/// otherwise the first entry of a .pls/.m3u playlist, or the stream itself, and the
/// StreamTitle out of its ICY metadata.
/// </summary>
public sealed class StationWatch : IDisposable
{
    /// <summary>
    /// The most stations the watch takes.
    /// </summary>
    public const int MaxStations = 50;

    private readonly WatchSchedule _schedule = new();
    private readonly Dictionary<string, (Uri? Stream, bool Mine)> _streams = [];

    /// <summary>
    /// Where a station's own status page says what it is playing, remembered per
    /// station: null where the last look said there is none, and the source where there
    /// is one. A station is looked for on its server once; thereafter a read is one
    /// request to that source.
    /// </summary>
    private readonly Dictionary<string, StatusSource?> _status = [];
    /// <summary>Counts reads that went home empty-handed, per station – see <see cref="ReadWatchedAsync"/>.</summary>
    private readonly Dictionary<string, int> _statusMisses = [];

    /// <summary>
    /// Guards the schedule, the stream and status maps, and _run. Network requests are made outside
    /// it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// How long a finding that a station carries no titles is held.
    /// </summary>
    public static readonly TimeSpan Remembered = TimeSpan.FromDays(30);

    /// <summary>
    /// Whether a "no titles" finding made at <paramref name="found"/> still holds at
    /// <paramref name="now"/>.
    /// </summary>
    public static bool StillNoTitles(DateTime found, DateTime now) =>
        now - found < Remembered;

    /// <summary>
    /// The clients playlists are fetched with: one for web addresses only, and one that
    /// also reaches local ones.
    /// </summary>
    private static readonly HttpClient Playlists = PlaylistClient(allowLocal: false);
    private static readonly HttpClient PlaylistsLocal = PlaylistClient(allowLocal: true);

    private CancellationTokenSource? _run;

    /// <summary>
    /// A single read of a station. <see cref="WatchOutcome.Failed"/> where the stream
    /// could not be read, so a stream that will not answer does not read as a station
    /// that says nothing; a stream whose metadata carries no titles is answered by its
    /// server's status page where it has one. The title is null for every outcome other
    /// than <see cref="WatchOutcome.Title"/>.
    /// </summary>
    public static async Task<(WatchOutcome Outcome, string? Title)> CheckOnceAsync(Station station, CancellationToken cancel)
    {
        // An address SafeUrl rejects becomes null and reads as Failed.
        var stream = SafeUrl.TryWeb(station.StreamUrl, out var address, station.IsMine) ? address : null;
        var first = await ReadAsync(stream, station.IsMine, cancel).ConfigureAwait(false);

        // Only where the stream's metadata carries no titles is the station's status
        // page asked; any other answer stands as it is.
        if (first.Outcome != WatchOutcome.NoTitles || stream is null)
            return first;
        // The status page is looked for behind the playlist's entry, not at the playlist address.
        // An unreadable playlist leaves the NoTitles answer standing.
        var inner = await StreamOf(stream, station.IsMine, cancel).ConfigureAwait(false);
        if (inner is null)
            return first;
        var status = await StatusTitle.FindAsync(inner, station.IsMine, cancel).ConfigureAwait(false);
        // A page that answers with no title gives NoTitle, not NoTitles.
        return status is { Title: var title }
            ? (title is null ? WatchOutcome.NoTitle : WatchOutcome.Title, title)
            : first;
    }

    /// <summary>The station currently playing: the watch does not read it.</summary>
    public string? Skip { get; set; }

    public event Action<string, WatchOutcome, string?>? Checked;

    /// <summary>
    /// Set (or update) the stations being watched. <paramref name="fast"/> tells, per
    /// station, whether it is read every minute; the others are read every two and a
    /// half minutes.
    /// </summary>
    public void Set(IReadOnlyCollection<Station> stations, Func<string, bool>? fast = null)
    {
        lock (_gate)
        {
            // Rebuilt from scratch. A station dropped between TakeDue and its check's lookup ends
            // that check without a result.
            _streams.Clear();
            foreach (var station in stations)
                _streams[station.Id] = (SafeUrl.TryWeb(station.StreamUrl, out var address, station.IsMine) ? address : null, station.IsMine);

            // A station that went away takes its remembered status source with it, so
            // a station that comes back is looked for at its page again.
            foreach (var id in _status.Keys.Where(id => !_streams.ContainsKey(id)).ToList())
            {
                _status.Remove(id);
                _statusMisses.Remove(id);
            }

            // Where the address was rejected the id stands in as host, so such stations never hold
            // one another back.
            _schedule.Set(stations.Select(s => (s.Id, _streams[s.Id].Stream?.Host ?? s.Id)), DateTime.UtcNow, fast);

            // One loop at a time: it starts when the first station arrives and is cancelled when
            // none is left.
            if (_schedule.Count > 0 && _run is null)
            {
                _run = new CancellationTokenSource();
                _ = Loop(_run.Token);
            }
            else if (_schedule.Count == 0 && _run is not null)
            {
                // Checks in flight see the cancelled token, drop their result and raise no
                // Checked.
                _run.Cancel();
                _run = null;
            }
        }
    }

    private async Task Loop(CancellationToken cancel)
    {
        // A due station waits up to about a second for the next tick.
        using var tick = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await tick.WaitForNextTickAsync(cancel).ConfigureAwait(false))
            {
                List<WatchSchedule.Entry> due;
                // Skip is read on every pass. A skipped station stays due and is taken on the
                // first pass after Skip moves off it.
                lock (_gate) due = _schedule.TakeDue(DateTime.UtcNow, id => id == Skip);
                foreach (var entry in due)
                    _ = Check(entry, cancel);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task Check(WatchSchedule.Entry entry, CancellationToken cancel)
    {
        (Uri? Stream, bool Mine) found;
        // The address is copied under the lock, so a Set during the read does not change what is
        // read.
        lock (_gate)
            if (!_streams.TryGetValue(entry.Id, out found))
                return; // removed while it was waiting

        WatchOutcome outcome;
        string? title;
        try
        {
            (outcome, title) = await ReadWatchedAsync(entry.Id, found.Stream, found.Mine, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A read that threw is this station's failure, read again at the back-off.
            AppLog.Warn($"Watch: checking {entry.Id} failed: {e.GetType().Name}: {e.Message}");
            outcome = WatchOutcome.Failed;
            title = null;
        }
        catch (OperationCanceledException)
        {
            // A cancelled read is not given to Done, so its entry stays running. The token is only
            // cancelled when the watch stops.
            return;
        }

        if (cancel.IsCancellationRequested) return;
        lock (_gate) _schedule.Done(entry, outcome, DateTime.UtcNow);
        // Raised outside the lock and, after ConfigureAwait(false), possibly off the UI thread.
        Checked?.Invoke(entry.Id, outcome, title);
    }

    /// <summary>
    /// <paramref name="id"/>'s stream, read as the watch reads one: a playlist is followed
    /// to its first entry; an HLS stream carries no titles; a station whose status page
    /// answers is read from the page, the page looked for once and remembered; and
    /// otherwise the stream's ICY metadata.
    /// </summary>
    private async Task<(WatchOutcome Outcome, string? Title)> ReadWatchedAsync(string id, Uri? stream, bool allowLocal, CancellationToken cancel)
    {
        if (stream is null)
            return (WatchOutcome.Failed, null);
        // A playlist is followed to its first entry.
        var inner = await StreamOf(stream, allowLocal, cancel).ConfigureAwait(false);
        if (inner is null)
            return (WatchOutcome.Failed, null);
        // An HLS stream carries no ICY metadata.
        if (inner.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return (WatchOutcome.NoTitles, null);

        bool hasSource;
        StatusSource? cachedSource;
        lock (_gate)
            hasSource = _status.TryGetValue(id, out cachedSource);

        if (!hasSource)
        {
            // Never looked at before: the status page is one request. A station whose
            // server answers nothing is not looked for again; one that answers says
            // what it is playing.
            var status = await StatusTitle.FindAsync(inner, allowLocal, cancel).ConfigureAwait(false);
            // Null is remembered too: a station whose server had no page is not looked for again
            // until it leaves the list and comes back. Where there is no page, this same read goes
            // on to the ICY metadata.
            lock (_gate) _status[id] = status is null ? null : status.Value.Source;
            if (status is { } found)
            {
                AppLog.Info($"Watch: {id} read from its server's status page ({found.Source.Kind})");
                return found.Title is null
                    ? (WatchOutcome.NoTitle, null)
                    : (WatchOutcome.Title, found.Title);
            }
        }
        else if (cachedSource is not null)
        {
            var (answered, title) = await StatusTitle.ReadAsync(cachedSource, allowLocal, cancel).ConfigureAwait(false);
            if (answered)
            {
                lock (_gate) _statusMisses[id] = 0;
                return title is null
                    ? (WatchOutcome.NoTitle, null)
                    : (WatchOutcome.Title, title);
            }

            // The page did not answer: the stream's metadata is read instead, and after
            // three misses in a row the source is forgotten.
            lock (_gate)
            {
                // Misses go 1, 2, 3 and the source is dropped on the third. The count then stays
                // at 3, and the station is read from ICY from then on.
                _statusMisses[id] = _statusMisses.GetValueOrDefault(id) + 1;
                if (_statusMisses[id] >= 3)
                    _status[id] = null;
            }
        }

        // A stream that gives no metadata is NoTitles, not Failed, so it rests ten minutes instead
        // of backing off.
        var (ok, value) = await IcyTitle.ReadAsync(inner, allowLocal, cancel).ConfigureAwait(false);
        return !ok
            ? (WatchOutcome.NoTitles, null)
            : value is null ? (WatchOutcome.NoTitle, null) : (WatchOutcome.Title, value);
    }

    /// <summary>
    /// The stream behind a station's address: the address itself where it does not end
    /// in .pls or .m3u, and otherwise the first entry of the playlist; null where the
    /// playlist cannot be read or its entry is not a usable address.
    /// </summary>
    private static async Task<Uri?> StreamOf(Uri stream, bool allowLocal, CancellationToken cancel)
    {
        // Only the path is tested, ignoring case and the query. ".m3u8" does not end in ".m3u" and
        // passes through as itself.
        var path = stream.AbsolutePath;
        if (!path.EndsWith(".pls", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
            return stream;

        var text = await FetchPlaylistAsync(stream, allowLocal, cancel).ConfigureAwait(false);
        var link = text is null ? null : WatchPlaylist.FirstEntry(text);
        // The entry is held to the same SafeUrl rule and local allowance as the playlist address.
        return link is not null && SafeUrl.TryWeb(link, out var into, allowLocal) ? into : null;
    }

    /// <summary>
    /// The one-off read. Unlike ReadWatchedAsync it keeps no status source and looks at no status
    /// page.
    /// </summary>
    private static async Task<(WatchOutcome Outcome, string? Title)> ReadAsync(Uri? stream, bool allowLocal, CancellationToken cancel)
    {
        if (stream is null)
            return (WatchOutcome.Failed, null);
        var path = stream.AbsolutePath;

        // An HLS stream carries no ICY metadata.
        if (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return (WatchOutcome.NoTitles, null);

        if (path.EndsWith(".pls", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
        {
            var text = await FetchPlaylistAsync(stream, allowLocal, cancel).ConfigureAwait(false);
            if (text is null)
                return (WatchOutcome.Failed, null);
            var entry = WatchPlaylist.FirstEntry(text);
            if (entry is null || !SafeUrl.TryWeb(entry, out var first, allowLocal))
                return (WatchOutcome.Failed, null);
            // The playlist's first entry is the stream that is read.
            stream = first;
        }

        try
        {
            var (ok, value) = await IcyTitle.ReadAsync(stream, allowLocal, cancel).ConfigureAwait(false);
            return !ok
                ? (WatchOutcome.NoTitles, null)
                : value is null ? (WatchOutcome.NoTitle, null) : (WatchOutcome.Title, value);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException
            || e is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            // A stream that will not answer is Failed, not a station that says nothing.
            return (WatchOutcome.Failed, null);
        }
    }

    /// <summary>
    /// The client behind <see cref="FetchPlaylistAsync"/>: ten seconds at most, so a host
    /// with nothing listening does not hold up the pass.
    /// </summary>
    private static HttpClient PlaylistClient(bool allowLocal) => new(SafeUrl.Handler(allowLocal))
    {
        Timeout = TimeSpan.FromSeconds(10),

        // A playlist is a few hundred bytes; anything over 64 KiB is not one.
        MaxResponseContentBufferSize = 65536
    };

    /// <summary>
    /// <see cref="SafeUrl"/>'s rule carries over: the playlists this reads are held to
    /// the same addresses a title read is. Null where the fetch fails.
    /// </summary>
    private static async Task<string?> FetchPlaylistAsync(Uri address, bool allowLocal, CancellationToken cancel)
    {
        try
        {
            // A response over the 64 KiB buffer, a timeout and the caller's own cancellation all
            // end here as null.
            return await (allowLocal ? PlaylistsLocal : Playlists).GetStringAsync(address, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }
}

/// <summary>
/// The first entry of a playlist's text, which is the stream read behind a playlist
/// address.
/// </summary>
internal static class WatchPlaylist
{

    /// <summary>
    /// PLS: the first non-empty <c>FileN</c> value in numeric order, wherever the line
    /// sits. Where there is none and the text opens with <c>[playlist]</c>, null.
    /// Otherwise M3U: the first line that is not a # line.
    /// </summary>
    public static string? FirstEntry(string text)
    {
        // Blank lines are dropped, so "first line" below means the first line with text.
        var lines = text.Split('\n').Select(l => l.Trim().TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        // "File=" is no entry: at least one character must stand between File and "=". Numeric
        // order puts File2 before File10, and an empty File1 gives way to File2.
        var first = lines
            .Select(l => (Line: l, At: l.IndexOf('=')))
            .Where(p => p.At > 4
                        && p.Line.StartsWith("File", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(p.Line.AsSpan(4, p.At - 4), out _))
            .OrderBy(p => int.Parse(p.Line.AsSpan(4, p.At - 4), System.Globalization.NumberStyles.Integer))
            .Select(p => p.Line[(p.At + 1)..].Trim())
            .FirstOrDefault(v => v.Length > 0);
        if (first is not null)
            return first;
        // A PLS file with no usable File line has no entry.
        if (lines.FirstOrDefault()?.Equals("[playlist]", StringComparison.OrdinalIgnoreCase) ?? false)
            return null;

        // M3U: the first entry – a # line is a directive or a comment, either way not a
        // link.
        return lines.FirstOrDefault(l => !l.StartsWith('#'));
    }
}
