using System.Net.Http;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

/// <summary>
/// Asks the maker's update address whether a newer FM Browser is out: a little after start, then
/// once a day, and whenever someone clicks the version chip. It only tells; nothing is downloaded
/// or installed. The address answers a small JSON object, e.g.
/// <c>{"version":"1.2.0","page":"https://fmbrowser.example/download/"}</c>: the newest version, and
/// the page where it is downloaded (optional; <see cref="DownloadPage"/> when absent or unsafe).
/// A Store copy never asks: the Store keeps it up to date.
/// </summary>
public sealed class UpdateCheck
{
    /// <summary>Where the check stands, each with its own sentence on the version chip.</summary>
    public enum Status
    {
        /// <summary>Turned on but not asked yet: the first check waits a moment after start.</summary>
        NotYet,
        /// <summary>A question to the update address is on its way.</summary>
        Checking,
        /// <summary>The running version is the newest (or newer, as a test build can be).</summary>
        Latest,
        /// <summary>A newer version is out; <see cref="Newest"/> and <see cref="PageUrl"/> say which and where.</summary>
        Available,
        /// <summary>The last check failed; <see cref="Problem"/> says why.</summary>
        Unknown,
        /// <summary>A Microsoft Store copy, which the Store updates.</summary>
        Store,
        /// <summary>Looking for new versions is turned off in Settings.</summary>
        Off,
    }

    /// <summary>The maker's update address.</summary>
    private const string Service = "https://fmbrowser.example/updates/latest.json";

    /// <summary>Where a new version is downloaded when the answer names no page of its own.</summary>
    private const string DownloadPage = "https://fmbrowser.example/download/";

    /// <summary>The first check waits this long, so it doesn't compete with the start itself.</summary>
    private static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(20);

    /// <summary>How often a program left running asks again.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromDays(1);

    /// <summary>The answer is a few dozen bytes; anything past this is not an answer.</summary>
    private const int MaxAnswerBytes = 16 * 1024;

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Held while the timer and the check in flight are swapped, since the timer calls from its own thread.</summary>
    private readonly Lock _gate = new();
    private Timer? _timer;
    private Task? _checking;
    private bool _enabled;

    /// <summary>
    /// <paramref name="enabled"/> is the saved "Check for updates" choice. A Store copy shows
    /// <see cref="Status.Store"/> whatever the choice; otherwise the state is <see cref="Status.NotYet"/>
    /// or <see cref="Status.Off"/> until <see cref="Start"/>.
    /// </summary>
    public UpdateCheck(bool enabled)
    {
        _enabled = enabled;
        State = !IsOffered ? Status.Store : enabled ? Status.NotYet : Status.Off;
    }

    /// <summary>The running build's version, e.g. "1.0.0"; the same one the crash reports carry.</summary>
    public static string Running => CrashReporter.Version;

    /// <summary>Raised on whatever thread the state changed on; a listener marshals to its own.</summary>
    public event Action? Changed;

    public Status State { get; private set; }

    /// <summary>The newest version the update address named, e.g. "1.2.0"; null until a check succeeded.</summary>
    public string? Newest { get; private set; }

    /// <summary>When the last check that got an answer ended (local time).</summary>
    public DateTime? CheckedAt { get; private set; }

    /// <summary>Why the last check failed, in words that follow "Couldn't check for a newer version: ".</summary>
    public string? Problem { get; private set; }

    /// <summary>The page to download the newest version from.</summary>
    public string PageUrl { get; private set; } = DownloadPage;

    /// <summary>Whether updates are offered here at all: false for a Store copy.</summary>
    public bool IsOffered { get; } = !Packaged.IsPackaged;

    /// <summary>Starts looking now and then, when it's turned on: first after a moment, then daily.</summary>
    public void Start()
    {
        if (!IsOffered) return;
        AppLog.Info(_enabled ? $"Update check on; running {Running}" : $"Update check off; running {Running}");
        if (_enabled) Schedule(FirstWait);
    }

    /// <summary>Stops the timer; a check already on its way still finishes.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Turns the regular check on (checking at once) or off. A Store copy stays as it is.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        if (!IsOffered) return;
        _enabled = enabled;
        if (!enabled)
        {
            Stop();
            Set(Status.Off);
            return;
        }
        Schedule(Every);
        await CheckAsync(forced: false);
    }

    /// <summary>
    /// Asks the update address once. Unless <paramref name="forced"/> (a click on the chip), nothing
    /// is asked while the check is off. A call while a check is on its way waits for that one. Never
    /// throws: a failure becomes <see cref="Status.Unknown"/> with a <see cref="Problem"/>.
    /// </summary>
    public Task CheckAsync(bool forced)
    {
        if (!IsOffered || !(forced || _enabled)) return Task.CompletedTask;
        lock (_gate)
        {
            if (_checking is { IsCompleted: false } running) return running;
            _checking = AskAsync();
            return _checking;
        }
    }

    /// <summary>(Re)starts the timer: the first tick after <paramref name="first"/>, then every day.</summary>
    private void Schedule(TimeSpan first)
    {
        lock (_gate)
        {
            _timer?.Dispose();
            // The callback's task is not awaited: CheckAsync catches its own failures.
            _timer = new Timer(_ => _ = CheckAsync(forced: false), null, first, Every);
        }
    }

    private async Task AskAsync()
    {
        Set(Status.Checking);
        try
        {
            using var response = await Http.GetAsync(Service);
            if (!response.IsSuccessStatusCode)
            {
                Fail($"fmbrowser.example answered {(int)response.StatusCode}");
                return;
            }
            var (newest, page) = Read(await response.Content.ReadAsStringAsync());
            if (newest is null)
            {
                Fail("fmbrowser.example's answer couldn't be read");
                return;
            }
            Newest = newest.ToString();
            // The page comes from outside, so it passes the same gate as any other address.
            PageUrl = SafeUrl.TryWeb(page, out var uri, false) ? uri.AbsoluteUri : DownloadPage;
            CheckedAt = DateTime.Now;
            Problem = null;
            // Compared as versions, so "1.10.0" is newer than "1.9.0".
            var available = Version.TryParse(Running, out var running) && newest > running;
            AppLog.Info($"Update check: newest {Newest}, running {Running}");
            Set(available ? Status.Available : Status.Latest);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException is the client's timeout; an answer bigger than the buffer is an HttpRequestException.
            Fail("no answer from fmbrowser.example", e);
        }
    }

    /// <summary>
    /// The version and page in an answer like <c>{"version":"1.2.0","page":"https://…"}</c>; a null
    /// version when the text isn't such an object or the version isn't one (e.g. "soon").
    /// </summary>
    private static (Version? Newest, string? Page) Read(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                && Version.TryParse(v.GetString(), out var parsed) ? parsed : null;
            var page = root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            return (version, page);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private void Fail(string problem, Exception? error = null)
    {
        Problem = problem;
        AppLog.Warn("Update check failed: " + problem, error);
        Set(Status.Unknown);
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    private static HttpClient CreateClient()
    {
        HttpClient client = new(SafeUrl.Handler(false)) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = MaxAnswerBytes };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + Running);
        return client;
    }
}
