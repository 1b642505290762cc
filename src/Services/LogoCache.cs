using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// <summary>
/// Radio stations' own artwork, fetched once and reused: some radio-browser entries share a favicon,
/// and the same station is often on two servers. Shared across FMBrowser's windows: a station's logo
/// does not depend on who is looking at it.
/// </summary>
internal sealed class LogoCache
{
    private const int MaxParallel = 6;
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);  // a station's own page can be very slow

    public static LogoCache Shared { get; } = new();

    private const int LogoPixels = 96;               // decoded width
    private const int MaxBytes = 1_500_000;          // no station logo is bigger

    private readonly HttpClient _http = new(SafeUrl.Handler(false)) { Timeout = FetchTimeout, MaxResponseContentBufferSize = MaxBytes };
    private readonly HttpClient _httpLocal = new(SafeUrl.Handler(true)) { Timeout = FetchTimeout, MaxResponseContentBufferSize = MaxBytes };

    private LogoCache()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser");
        _httpLocal.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser");
    }

    public async Task LoadAsync(Models.Station station)
    {
        if (!SafeUrl.TryWeb(station.Favicon, out var url, station.IsMine))
            return;                                  // scheme and address gate before any connection

        // Only the user's own stations may fetch from the local network.
        var local = station.IsMine;
        var key = url.AbsoluteUri;
        // One Task per absolute URI, so tiles sharing a favicon share one fetch. A null result
        // stays cached for the app's life. The key omits `local`, so the first station asking for
        // a URL decides which client fetches it. Task.Run keeps file I/O and decoding off the
        // caller's thread.
        var logo = await _byUrl.GetOrAdd(key, _ => Task.Run(() => FetchAsync(key, local)));
        if (logo is not null) station.Logo = logo;
    }

    readonly SemaphoreSlim _slots = new(MaxParallel);
    readonly ConcurrentDictionary<string, Task<ImageSource?>> _byUrl = new();

    private async Task<ImageSource?> FetchAsync(string url, bool local)
    {
        Directory.CreateDirectory(AppPaths.Logos);
        // The SHA-1 hex of the URL is 40 characters, a valid file name whatever the URL holds.
        var file = Path.Combine(AppPaths.Logos, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))));
        try
        {
            byte[] bytes;
            // A file already on disk skips both the download slots and the network.
            if (File.Exists(file))
            {
                bytes = await File.ReadAllBytesAsync(file);
            }
            else
            {
                // At most MaxParallel downloads run at once; disk reads are not limited.
                await _slots.WaitAsync();
                try
                {
                    using var resp = await (local ? _httpLocal : _http).GetAsync(url);   // one timeout for every logo, whoever asks
                    if (!resp.IsSuccessStatusCode) return null;
                    bytes = await resp.Content.ReadAsByteArrayAsync();
                }
                finally { _slots.Release(); }
                // Empty or oversized bodies are never written, so a later session tries the fetch
                // again.
                if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
                await File.WriteAllBytesAsync(file, bytes);
            }
            // A cached file that no longer decodes is a corrupt artifact; dropping it makes the cache self-sanitize.
            var image = Decode(bytes);
            // Deleting an undecodable file means the next session downloads it afresh.
            if (image is null) File.Delete(file);
            return image;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private const int MaxPixels = 4096;

    private static BitmapImage? Decode(byte[] bytes)
    {
        try
        {
            // DelayCreation reads little more than the header, so oversized dimensions are refused
            // before any full decode.
            var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            if (frame.PixelWidth > MaxPixels || frame.PixelHeight > MaxPixels) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            // Only the width is set, so the height scales to keep the aspect ratio.
            image.DecodePixelWidth = LogoPixels;
            // OnLoad reads the whole stream during EndInit, so nothing holds the stream
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Corrupt image bytes can make WIC throw; a tile with no icon is the correct outcome.
            image.EndInit();
            // A frozen image can be used on the UI thread although Task.Run created it on a pool
            // thread.
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
