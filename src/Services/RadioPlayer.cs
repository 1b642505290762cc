using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using LibVLCSharp.Shared;

namespace FMBrowser.Services;

/// <summary>
/// Plays internet radio streams through LibVLC, with an equalizer.
/// Events are raised on the thread that created the player, which in the app is the UI thread.
/// Play and Stop run VLC's blocking calls off that thread, so awaiting them keeps the window painting.
/// </summary>
// The equalizer's pre-amp is shown offset by PreampOffset from what VLC is set to.
internal sealed class RadioPlayer : IDisposable
{
    public const float MinGain = -20f;
    public const float MaxGain = 20f;

    /// <summary>
    /// Shown 0 dB is VLC's 12 dB, and shown MaxShownPreamp 8 reaches MaxGain 20.
    /// </summary>
    public const float PreampOffset = 12f;
    public const float MaxShownPreamp = 8f;

    // The volume setting as a gain in dB; null when it is silent.
    internal static double? VolumeGainDb(int volume)
    {
        // Zero or below is silent and has no gain.
        if (volume <= 0)
        {
            return null;
        }
        // Above 100 counts as 100. 50 gives 60 × log10(0.5) ≈ -18.1 dB, 10 gives -60 dB, and 100
        // gives 0.
        return 60 * Math.Log10(Math.Min(volume, 100) / 100d);
    }

    // The pre-amp as shown and as VLC takes it.
    internal static float VlcPreamp(double shown) => (float)Math.Clamp(shown + PreampOffset, MinGain, MaxGain);
    /// <summary>
    /// No clamp on the way back: VLC's 20 shows as 8 and its -20 as -32, while a shown -40 goes in
    /// as -20.
    /// </summary>
    internal static float ShownPreamp(float vlc) => vlc - PreampOffset;

    /// <summary>The state and, while connecting or buffering, how full the buffer is (0-100). Invoked on the player's thread.</summary>
    public event Action<PlayerState, int>? StateChanged;

    /// <summary>What the station is playing, from the stream itself because directories mostly don't know; null between stations. On the player's thread.</summary>
    public event Action<string?>? NowPlayingChanged;

    // One call into VLC at a time, however it is reached. Play and Stop each
    // block while VLC fetches whatever they were asked to; without this a task
    // started by Play could resume inside a Stop that began later and leave the
    // station hearing what was asked for before the one shown.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private int _volume = 70;

    // The entries of a station's playlist, as VLC hands them over.
    private readonly ConcurrentQueue<string> _entries = new();

    // A channel picked before another started remains the one heard: only the
    // newest request may reach the player, the rest being dropped however long
    // they waited behind the call already blocking.
    private int _request;

    private PlayerState _state = PlayerState.Stopped;
    private CancellationTokenSource? _titles;
    private volatile string? _icyTitle;

    // LibVLC's callbacks land on threads of its own, so every event is posted to
    // the window's thread. .NET's bare SynchronizationContext is used only when
    // there is none, which can't happen for a player created on the UI thread.
    private readonly SynchronizationContext _ui;

    private readonly LibVLC _vlc;
    private readonly MediaPlayer _player;
    private Media? _media;
    private Equalizer? _equalizer;

    // A station's address can be a playlist, whose entries VLC hands over as
    // new items; a playlist of playlists is followed only this deep.
    private int _depth;
    private const int MaxPlaylistDepth = 2;

    // The stream being played, kept to try it again over https when plain http fails.
    private Uri? _current;
    private bool _upgraded;
    private bool _allowLocal;

    public RadioPlayer()
    {
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        Core.Initialize();
        _vlc = new LibVLC("--no-video", "--aout=directsound", "--http-reconnect");
        _player = new MediaPlayer(_vlc);
        _player.Opening += (_, _) => Report(PlayerState.Connecting);
        _player.Buffering += (_, e) =>
        {
            // The fill is truncated, so 99.6 shows as 99. A full cache moves on to Playing only
            // from Buffering, never from another state.
            if (e.Cache < 100f)
            {
                Report(PlayerState.Buffering, (int)e.Cache);
            }
            else if (_state == PlayerState.Buffering)
            {
                Report(PlayerState.Playing, 100);
            }
        };
        _player.Playing += (_, _) =>
        {
            Report(PlayerState.Playing, 100);
            // The volume is applied again once a stream plays.
            _ui.Post(_ => _player.Volume = _volume, null);
        };
        _player.EncounteredError += (_, _) =>
        {
            var trying = _current;
            if (trying?.Scheme == "http" && !_upgraded)
            {
                // Some port 80 answers turned out to be the wrong listener on a
                // shared address, so a plain failure is tried again over https
                // before it is given up on.
                var request = _request;
                var depth = _depth;
                var replay = new UriBuilder(trying) { Scheme = "https", Port = trying.IsDefaultPort ? -1 : trying.Port }.Uri.AbsoluteUri;
                BravoTra.Diagnostics.AppLog.Info("Stream failed over http; trying https: " + replay);
                // The locality judgment is remembered with the failing address rather than
                // recomputed: it was resolved for the plain one.
                var local = _allowLocal;
                // PlayAsync bumps the counter itself, so this retry then becomes the newest
                // request.
                _ui.Post(_ => { if (request == _request) { _ = PlayAsync(replay, depth, upgraded: true, local); } }, null);
            }
            else
            {
                Report(PlayerState.Failed);
            }
        };
        _player.EndReached += (_, _) =>
        {
            // When an item ends, the playlist's next entry is played, up to MaxPlaylistDepth deep.
            if (_depth < MaxPlaylistDepth && _entries.TryDequeue(out var next))
            {
                // The same guard as the https retry: dropped if a newer request came in.
                var request = _request;
                // From depth 0 or 1 the next entry plays one deeper; at 2 the station ends
                // instead.
                var depth = _depth + 1;
                var local = _allowLocal;
                _ui.Post(_ => { if (request == _request) { _ = PlayAsync(next, depth, upgraded: false, local); } }, null);
            }
            else
            {
                Report(PlayerState.Ended);
            }
        };
        // A throwaway equalizer, read only for its band layout.
        using (var eq = new Equalizer())
        {
            List<float> bands = [];
            bands.AddRange(Enumerable.Range(0, (int)eq.BandCount).Select(i => eq.BandFrequency((uint)i)));
            BandFrequencies = bands.AsReadOnly();
        }
    }

    /// <summary>Center frequencies in Hz, in the order the gains must be passed.</summary>
    public IReadOnlyList<float> BandFrequencies { get; }

    /// <summary>The player's volume, 0-100; kept and applied again whenever a stream starts playing.</summary>
    public int Volume
    {
        get => _volume;
        set
        {
            // Kept so the Playing handler can apply it again.
            _volume = value;
            _player.Volume = value;
        }
    }

    public bool Muted
    {
        get => _player.Mute;
        set => _player.Mute = value;
    }

    /// <summary>
    /// Plays a stream; await it in an async event handler.
    /// allowLocal lets an address on the local network through; everything else gets the check.
    /// </summary>
    public Task PlayAsync(string url, bool allowLocal = false) => PlayAsync(url, 0, upgraded: false, allowLocal);

    // A started Play returns before VLC finishes with the media and can't be
    // interrupted, so a slow open finishing after a newer one would silently put
    // a stream back. The counter is bumped first to cancel queued callers, and
    // each one rechecks inside the gate so the newest caller wins.
    private async Task PlayAsync(string url, int depth, bool upgraded, bool allowLocal)
    {
        // The station list travels between the app and its directories as a
        // string; a scheme is echoed back from them and passed straight on here,
        // so it is checked before VLC ever sees it.
        var request = Interlocked.Increment(ref _request);
        // The counter was bumped before any await, so a newer call made during the lookup below
        // already supersedes this one at the gate.
        if (!SafeUrl.TryWeb(url, out var uri, allowLocal))
        {
            BravoTra.Diagnostics.AppLog.Warn("Refused a stream address that isn't http(s) on the internet: " + url);
            Report(PlayerState.Failed);
            return;
        }
        // An address reached through a hostname is judged by where the hostname
        // lands rather than by its own text. An answer timing out counts as one
        // that doesn't lead inside.
        if (!allowLocal)
        {
            // The lookup runs before the gate, so a slow answer holds up no Stop or other Play.
            using var lookup = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var leads = false;
            try
            {
                leads = await SafeUrl.LeadsInsideAsync(uri.DnsSafeHost, lookup.Token);
            }
            catch (OperationCanceledException)
            {
                // Nothing answered: of no use as evidence, the same as an answer about
                // a machine that isn't there.
            }
            if (leads)
            {
                BravoTra.Diagnostics.AppLog.Warn("Refused a stream whose address leads to this network: " + url);
                Report(PlayerState.Failed);
                return;
            }
        }
        await _gate.WaitAsync();
        try
        {
            if (request != _request)
            {
                return;
            }
            // Reported here rather than where the call was made: the fill reads
            // from the previous station otherwise, until this one's own callback
            // arrives after any wait behind it.
            Report(PlayerState.Connecting);
            NowPlayingChanged?.Invoke(null);
            StopTitles();
            // Stop and Play block, so they run on the thread pool.
            await Task.Run(() =>
            {
                _player.Stop();
                _media?.Dispose();
                // A playlist left over from the last station isn't this one's; an entry of this
                // station's own playlist (depth above 0) leaves the entries after it queued.
                if (depth == 0)
                {
                    _entries.Clear();
                }
                // Set before Play, so the error and end handlers for this media read its own
                // address, depth and locality judgment.
                _depth = depth;
                _current = uri;
                _upgraded = upgraded;
                _allowLocal = allowLocal;

                var media = new Media(_vlc, uri);
                // Playlist entries arrive as sub-items; EndReached takes them one at a time.
                media.SubItemAdded += (_, e) => _entries.Enqueue(e.SubItem.Mrl);
                media.MetaChanged += (_, e) =>
                {
                    // Read from the stream itself: the directory knows the station,
                    // not what it plays tonight.
                    if (e.MetadataType == MetadataType.NowPlaying)
                    {
                        // Not awaited: it takes the gate, which this Play may still hold.
                        _ = ReadNowPlayingAsync(media);
                    }
                };
                _media = media;
                _player.Play(media);
            });
            // Only https streams are polled for titles; others get them from VLC's metadata alone.
            if (uri.Scheme == "https" && _media is { } current)
            {
                StartTitles(current, uri, allowLocal);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void StartTitles(Media media, Uri stream, bool allowLocal)
    {
        var cancel = new CancellationTokenSource();
        _titles = cancel;
        _ = Task.Run(async () =>
        {
            try
            {
                // The first poll comes after 3 s, then one every TitleEvery.
                await Task.Delay(TimeSpan.FromSeconds(3), cancel.Token);
                // Polling also ends once the media is replaced, or the player leaves connecting,
                // buffering and playing.
                while (!cancel.IsCancellationRequested && ReferenceEquals(media, _media)
                    && _state is PlayerState.Connecting or PlayerState.Buffering or PlayerState.Playing)
                {
                    bool answered;
                    string? title;
                    try
                    {
                        (answered, title) = await IcyTitle.ReadAsync(stream, allowLocal, cancel.Token);
                    }
                    catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException)
                    {
                        // One dropped connection: asked again at the next poll.
                        BravoTra.Diagnostics.AppLog.Warn($"No title from {stream}: {e.Message}");
                        await Task.Delay(TitleEvery, cancel.Token);
                        continue;
                    }
                    if (!answered || cancel.IsCancellationRequested)
                    {
                        return;          // the stream gives no titles to ask for
                    }
                    // A title that hasn't changed isn't posted again.
                    if (title is not null && title != _icyTitle)
                    {
                        _icyTitle = title;
                        // Checked again on the window's thread, so a title read just before
                        // StopTitles isn't shown after the station changed.
                        _ui.Post(_ => { if (!cancel.IsCancellationRequested) { NowPlayingChanged?.Invoke(title); } }, null);
                    }
                    await Task.Delay(TitleEvery, cancel.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // The station changed while the question was still waiting: then there is
                // nothing left to be told.
            }
        });
    }

    private void StopTitles()
    {
        _titles?.Cancel();
        _titles = null;
        // Cleared so the next station's first title is always posted.
        _icyTitle = null;
    }

    /// <summary>Stops the station, waiting out a play already starting rather than racing it.</summary>
    public async Task StopAsync()
    {
        // Bumped before waiting, so a Play queued behind the gate drops out rather than starting
        // after this stop.
        Interlocked.Increment(ref _request);
        await _gate.WaitAsync();
        try
        {
            await Task.Run(() => {
                _player.Stop();
                _media?.Dispose();
                // With _media null, a pending title read or polling loop finds its media replaced
                // and stops.
                _media = null;
            });
            StopTitles();
            Report(PlayerState.Stopped);
            NowPlayingChanged?.Invoke(null);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Takes the gate so a title can't land on a station that has since changed.
    private async Task ReadNowPlayingAsync(Media media)
    {
        // This runs on LibVLC's callback thread anyway, and everything shown is posted to the
        // window.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(media, _media))
            {
                return;
            }
            // An empty title doesn't wipe one already read from the stream.
            var title = IcyTitle.Clean(media.Meta(MetadataType.NowPlaying));
            // With "A" already read from the stream and VLC's meta empty, nothing is posted and
            // "A" stays. With nothing read yet, an empty meta posts null.
            if (!string.IsNullOrEmpty(title) || _icyTitle is null)
            {
                _ui.Post(_ => NowPlayingChanged?.Invoke(string.IsNullOrEmpty(title) ? null : title), null);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
    private static readonly TimeSpan TitleEvery = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Turns the equalizer on or off. Gains are -20..20 dB,
    /// in the order of BandFrequencies.
    /// </summary>
    public void SetEqualizer(bool on, float preamp, IReadOnlyList<float> bands)
    {
        if (!on)
        {
            _player.UnsetEqualizer();
            return;
        }
        // Created on first use and reused, so bands not passed keep their last values.
        _equalizer ??= new Equalizer();
        _equalizer.SetPreamp(VlcPreamp(preamp));
        // Gains beyond the band count are ignored.
        for (var i = 0; i < Math.Min(bands.Count, BandFrequencies.Count); i++)
        {
            _equalizer.SetAmp(Math.Clamp(bands[i], MinGain, MaxGain), (uint)i);
        }
        // The player takes a copy of the settings, so every change needs this call again.
        _player.SetEqualizer(_equalizer);
    }

    private void Report(PlayerState state, int percent = 0)
    {
        // _state is set at once on the caller's thread, where the title loop and the Buffering
        // handler read it; only the event is posted.
        _state = state;
        _ui.Post(_ => StateChanged?.Invoke(state, percent), null);
    }

    /// <summary>
    /// Stops the player at once, without waiting for the gate, for when the
    /// process is about to end after a crash.
    /// </summary>
    public void StopNow()
    {
        try
        {
            // No gate and no media disposal, so this can't wait on a Play in progress.
            _player.Stop();
        }
        catch (Exception ex)
        {
            BravoTra.Diagnostics.AppLog.Warn("Couldn't stop the player after a crash", ex);
        }
    }

    public void Dispose()
    {
        _titles?.Cancel();
        // The player stops before its media is freed, and LibVLC is disposed last, after
        // everything made from it.
        _player.Stop();
        _media?.Dispose();
        _player.Dispose();
        _equalizer?.Dispose();
        _vlc.Dispose();
    }
}
