using System;
using System.Collections.Generic;
using System.Linq;

namespace FMBrowser.Services;

/// <summary>
/// When each stream is read, and never two streams off one host at once. Time is
/// taken as an argument and none is read, so the order and its limits can be
/// pinned down without waiting.
///
/// <see cref="Set"/>, <see cref="TakeDue"/> and <see cref="Done"/> are the rules the
/// watch works by.
/// </summary>
internal sealed class WatchSchedule
{
    /// <summary>
    /// A stream is read every minute – when the watch turns on, and again after every read.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The rest between reads of a station that is not fast: one whose metadata is not
    /// what its page says.
    /// </summary>
    public static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(150);

    /// <summary>
    /// The rest after a read of a stream that carries no titles. Ten minutes still
    /// catches a station that starts saying something later.
    /// </summary>
    public static readonly TimeSpan NoTitlesInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A stream that will not answer is not visited again at the usual pace: every
    /// failure doubles the rest before the next read, up to this.
    /// </summary>
    public static readonly TimeSpan MaxBackOff = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A spread over <see cref="Interval"/>: stations added together are not read together.
    /// </summary>
    public static readonly TimeSpan Spread = TimeSpan.FromSeconds(3);

    /// <summary>
    /// At most this many streams are being read at once, whatever the host mix.
    /// </summary>
    public const int MaxAtOnce = 4;

    /// <summary>
    /// A stream being read. A class, because <see cref="Done"/> writes what a pass
    /// learned back into the stream it is holding.
    /// </summary>
    public sealed class Entry(string id, string host)
    {
        public string Id { get; } = id;
        public string Host { get; } = host;
        public DateTime Due { get; set; }
        public int Failures { get; set; }
        /// <summary>
        /// Set by TakeDue and cleared only by Done. An entry never given to Done keeps its host
        /// busy and holds a place in MaxAtOnce.
        /// </summary>
        public bool Running { get; set; }

        /// <summary>
        /// Whether the station is read every <see cref="Interval"/> rather than every
        /// <see cref="SlowInterval"/>.
        /// </summary>
        public bool Fast { get; set; } = true;
    }

    private readonly Dictionary<string, Entry> _entries = [];

    public int Count => _entries.Count;

    public IReadOnlyCollection<Entry> Entries => _entries.Values;

    /// <summary>
    /// Sets the stations to read. <paramref name="fast"/> tells, per station, whether it
    /// is read every <see cref="Interval"/>; a station it says no for is read every
    /// <see cref="SlowInterval"/>. Without it every station is fast.
    /// </summary>
    public void Set(IEnumerable<(string Id, string Host)> stations, DateTime now, Func<string, bool>? fast = null)
    {
        // Duplicate ids throw here, before any entry is changed.
        var wanted = stations.ToDictionary(s => s.Id, s => s.Host);
        // Copied to a list first, since the dictionary cannot change while its keys are being
        // read.
        foreach (var id in _entries.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
            _entries.Remove(id);

        // Existing stations keep their due time, so adding one does not reset the others.
        var due = now;
        foreach (var (id, host) in wanted)
        {
            var isFast = fast?.Invoke(id) ?? true;
            if (_entries.TryGetValue(id, out var found))
            {
                // A station that became fast is read within the next interval rather
                // than at the end of its slow wait.
                if (isFast && !found.Fast && !found.Running && found.Due > now + Interval)
                    found.Due = now + Interval;
                // A running entry keeps its due time. Done sets the next one from this flag.
                found.Fast = isFast;
            }
            else
            {
                _entries[id] = new Entry(id, host) { Due = due, Fast = isFast };
                // Only new stations move the spread on: three added at once are due at now, now+3s
                // and now+6s.
                due += Spread;
            }
        }
    }

    /// <summary>
    /// The streams that are due at <paramref name="now"/>, against <see cref="MaxAtOnce"/>
    /// and the hosts already being read. Taken entries are already running, so a second
    /// call does not give the same one out twice.
    /// </summary>
    public List<Entry> TakeDue(DateTime now, Func<string, bool>? skip = null)
    {
        // An entry taken and not yet done is still running, and its host is already busy.
        var taken = _entries.Values.Where(e => e.Running).ToList();
        // Hosts compare ignoring case.
        var hosts = taken.Select(e => e.Host).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var picked = new List<Entry>();
        foreach (var entry in _entries.Values.Where(e => !e.Running && e.Due <= now).OrderBy(e => e.Due))
        {
            // Running entries count against the limit: with three running, at most one is picked.
            if (taken.Count + picked.Count >= MaxAtOnce)
                break;
            // A station the caller asks to skip is left where it is, still due.
            if (skip is not null && skip(entry.Id))
                continue;
            // If the host is already busy, or was picked earlier in this call, the entry stays not
            // running and still due. Its earlier due time puts it first in line next time.
            if (hosts.Add(entry.Host))
            {
                entry.Running = true;
                picked.Add(entry);
            }
        }
        return picked;
    }

    /// <summary>
    /// Records how a read went and sets when the station is next due: after
    /// <see cref="NoTitlesInterval"/> where the stream carries no titles, after a growing
    /// back-off where it failed, and otherwise at its own interval.
    /// </summary>
    public void Done(Entry entry, WatchOutcome outcome, DateTime now)
    {
        entry.Running = false;
        // Any outcome other than a failure clears the count, NoTitles included.
        if (outcome == WatchOutcome.Failed) entry.Failures++;
        else entry.Failures = 0;
        // Counted from when the read finished, not from the old due time, so a late read does not
        // bunch up later ones. The back-off is 60s after one failure, 120s after two, 240s, 480s,
        // and 900s from five failures on.
        entry.Due = now + outcome switch
        {
            WatchOutcome.NoTitles => NoTitlesInterval,
            WatchOutcome.Failed => BackOff(entry.Failures),
            _ => entry.Fast ? Interval : SlowInterval
        };
    }

    /// <summary>
    /// How long to wait, with this many failures behind: one failure <see cref="Interval"/>,
    /// and double from there, to <see cref="MaxBackOff"/>.
    /// </summary>
    public static TimeSpan BackOff(int failures) =>
        TimeSpan.FromSeconds(Math.Min(
            MaxBackOff.TotalSeconds,
            Interval.TotalSeconds * Math.Pow(2, Math.Max(0, failures - 1))));
}
