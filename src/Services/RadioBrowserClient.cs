using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using FMBrowser.Models;

namespace FMBrowser.Services;

// Talks to https://www.radio-browser.info/ , a community directory of internet
// radio: no key, just a recognizable client name. Its mirrors are found through
// one DNS name and tried in a random order, with a few known ones after them.
internal sealed class RadioBrowserClient
{
    // Every mirror answers for this name.
    private const string DiscoveryHost = "all.api.radio-browser.info";

    private const int WorldSearchLimit = 300;

    private const int WorldTopLimit = 1000;
    private static readonly string[] KnownServers =
    [
        "de1.api.radio-browser.info",
        "de2.api.radio-browser.info",
        "fi1.api.radio-browser.info",
    ];
    /// <summary>
    /// A timeout surfaces as a TaskCanceledException without ct being canceled. GetBytesAsync
    /// counts that against the mirror.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// This also caps country lists asked for with limit=100000. A bigger answer fails the request,
    /// and the next mirror is tried.
    /// </summary>
    private const int MaxAnswerBytes = 64 * 1024 * 1024;   // the answer stays whole

    private readonly HttpClient _http;
    private List<string>? _servers;

    public RadioBrowserClient()
    {
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = RequestTimeout,
            MaxResponseContentBufferSize = MaxAnswerBytes,
        };
        // The reporting wants a recognizable client so a misbehaving one can be
        // asked to stop, without that having to land on this application.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + version);
    }

    /// <summary>Every country that has working stations, by name.</summary>
    public async Task<byte[]> CountriesAsync(CancellationToken ct = default) =>
        await GetBytesAsync("countries?hidebroken=true&order=name", ct);

    /// <summary>A country's working stations, most voted first.</summary>
    public async Task<byte[]> CountryStationsAsync(string code, CancellationToken ct = default) =>
        await GetBytesAsync($"stations/search?countrycode={Uri.EscapeDataString(code)}&hidebroken=true&order=votes&reverse=true&limit=100000", ct);

    /// <summary>The whole world's most voted stations.</summary>
    public async Task<byte[]> WorldTopAsync(CancellationToken ct = default) =>
        await GetBytesAsync($"stations/search?hidebroken=true&order=votes&reverse=true&limit={WorldTopLimit}", ct);

    /// <summary>Finds stations by name, any country, most voted first.</summary>
    public async Task<List<Station>> SearchAsync(string name, CancellationToken ct = default) =>
        ParseStations(await GetBytesAsync(
            $"stations/search?name={Uri.EscapeDataString(name)}&hidebroken=true&order=votes&reverse=true&limit={WorldSearchLimit}", ct));

    /// <summary>The mirrors count each time a stream is opened: it is how the directory knows what is heard.</summary>
    public async Task CountPlayAsync(string stationId)
    {
        try
        {
            // CancellationToken.None, so the play is counted even if the caller's own work is
            // canceled.
            await GetBytesAsync("url/" + Uri.EscapeDataString(stationId), CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Lost to the network: it only keeps the station's count fresh.
        }
    }

    /// <summary>
    /// A JSON null deserializes to null, which becomes an empty list.
    /// </summary>
    public static List<Station> ParseStations(byte[] json) =>
        JsonSerializer.Deserialize<List<Station>>(json, AppJson.Options) ?? new();

    public static List<Country> ParseCountries(byte[] json) =>
        JsonSerializer.Deserialize<List<Country>>(json, AppJson.Options) ?? new();

    private async Task<byte[]> GetBytesAsync(string pathAndQuery, CancellationToken ct)
    {
        Exception? last = null;
        // One mirror can be reachable yet dead under that particular question,
        // so a failure moves on to the next, and the failing one goes to the
        // back; a cancel doesn't move anywhere.
        var servers = await ServersAsync();
        List<string> order;
        // Concurrent calls reorder the shared list, so each call walks its own snapshot.
        lock (servers)
        {
            order = [.. servers];
        }
        foreach (var server in order)
        {
            try
            {
                using var response = await _http.GetAsync("https://" + server + "/json/" + pathAndQuery, ct);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception ex) when (ex is HttpRequestException ||
                (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // Only the caller's own cancellation escapes; a timeout or HTTP error counts
                // against the mirror.
                last = ex;
                lock (servers)
                {
                    // Moving a mirror to the back affects later calls; this one carries on through
                    // its snapshot.
                    servers.Remove(server);
                    servers.Add(server);
                }
            }
        }
        throw last ?? new HttpRequestException("No Radio Browser server answered.");
    }

    // Each address behind the name above is looked up in reverse for its
    // mirror's name; the known ones fill in after them.
    private async Task<List<string>> ServersAsync()
    {
        // Resolved once per client; later calls reuse the list, as reordered by failures.
        if (_servers is not null)
        {
            return _servers;
        }
        var found = new List<string>();
        try
        {
            foreach (var address in await Dns.GetHostAddressesAsync(DiscoveryHost))
            {
                try
                {
                    // The name is kept rather than the address, since requests go out over https
                    // to a host name the certificate has to match.
                    var name = (await Dns.GetHostEntryAsync(address)).HostName;
                    if (name.EndsWith(".api.radio-browser.info", StringComparison.OrdinalIgnoreCase)
                        && !found.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        // Stored lower-case so the ordinal Contains below matches the lower-case
                        // known names.
                        found.Add(name.ToLowerInvariant());
                    }
                }
                catch (SocketException)
                {
                    // A mirror listed that has no name to identify it by is of no
                    // use as one to connect to.
                }
            }
        }
        catch (SocketException)
        {
            // The name resolved to nothing: use only the remembered ones.
        }

        // At random, so that one crowded mirror doesn't take every program's
        // traffic while the others are idle.
        found = [.. found.OrderBy(_ => Random.Shared.Next())];
        found.AddRange(KnownServers.Where(k => !found.Contains(k)));
        return _servers = found;
    }
}
