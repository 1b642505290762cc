using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BravoTra.Diagnostics;
using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>What an address turned out to be when it was asked what it sends.</summary>
public enum AddressKind
{
    /// <summary>Audio, or a playlist of it: something a player plays.</summary>
    Stream,

    /// <summary>A web page, most likely the station's own site.</summary>
    WebPage,

    /// <summary>Nothing there, an error answer, or something that is neither a stream nor a page.</summary>
    Problem,

    /// <summary>
    /// Something answered, but not in a way that could be read: an old SHOUTcast server starts its
    /// answer with "ICY 200 OK" rather than HTTP. The address may still play.
    /// </summary>
    Unasked,
}

/// <summary>A logo the form offers to pick, with where it was found.</summary>
public sealed record LogoChoice(string Url, string Source);

/// <summary>
/// Reads an address the user gave for a station of their own: a stream answers for itself, a web
/// page is searched for its streams, logos, names and genres, and the Radio Browser directory is
/// asked about the name. Every address here is the user's own, so it may be on the local network.
/// </summary>
internal static partial class StreamFinder
{
    /// <summary>The always-added, most-requested radio tags, offered as chips on the genre box.</summary>
    public static IEnumerable<string> KnownGenres { get; } =
    [
        "pop", "rock", "news", "talk", "jazz", "classical", "country", "dance", "electronic", "hip hop",
        "oldies", "80s", "christian", "sports", "blues", "latin", "reggae", "folk", "ambient", "indie",
    ];

    /// <summary>How long one address has to answer, headers and page together.</summary>
    private static readonly TimeSpan AskTime = TimeSpan.FromSeconds(10);

    /// <summary>How long the directory has; without a network it fails at its first lookup.</summary>
    private static readonly TimeSpan DirectoryTime = TimeSpan.FromSeconds(10);

    /// <summary>A station's page is read this far; the head, where the names and logos are, comes first.</summary>
    private const int MaxPageBytes = 1024 * 1024;

    /// <summary>Directory entries taken as this station, at most.</summary>
    private const int MaxDirectoryMatches = 3;

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = SafeUrl.Handler(true);
        // The handler follows redirects itself, never from https down to http. Any target is as
        // allowed as the first address: both are the user's own.
        handler.AllowAutoRedirect = true;
        handler.MaxAutomaticRedirections = 5;
        handler.ConnectTimeout = AskTime;
        handler.AutomaticDecompression = DecompressionMethods.All;
        var client = new HttpClient(handler) { Timeout = AskTime };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + CrashReporter.Version);
        return client;
    }

    /// <summary>
    /// What one address said about itself. <paramref name="At"/> is where it ended up after any
    /// redirects; the ICY fields come from a stream, the page from a web page.
    /// </summary>
    internal sealed record Answer(AddressKind Kind, string? Problem, Uri At, string? IcyName = null,
        string? IcyGenre = null, string? IcyUrl = null, string? ContentType = null, string? Page = null);

    /// <summary>
    /// Asks <paramref name="address"/> what it sends, reading a stream's headers only and a page up
    /// to <see cref="MaxPageBytes"/>. Never throws for the network; only the caller's cancel escapes.
    /// </summary>
    internal static async Task<Answer> AskAsync(Uri address, CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(AskTime);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Add("Icy-MetaData", "1");   // asked for, a SHOUTcast server also names itself
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            var at = response.RequestMessage?.RequestUri ?? address;
            if (!response.IsSuccessStatusCode)
                return new(AddressKind.Problem, $"That address answered \"{(int)response.StatusCode} {response.ReasonPhrase}\", not a stream.", at);

            var type = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            string? Icy(string header) =>
                response.Headers.TryGetValues(header, out var values) && values.FirstOrDefault() is { Length: > 0 } v ? v.Trim() : null;
            // A playlist or stream on a plain web host comes as text/plain or application/octet-stream:
            // its ending tells it.
            if (IsStreamType(type) || response.Headers.Any(h => h.Key.StartsWith("icy-", StringComparison.OrdinalIgnoreCase))
                || (type is "text/plain" or "application/octet-stream" && StreamEndings.Contains(Path.GetExtension(address.AbsolutePath).ToLowerInvariant())))
                return new(AddressKind.Stream, null, at, Icy("icy-name"), Icy("icy-genre"), Icy("icy-url"), type);
            if (type is "text/html" or "application/xhtml+xml")
                return new(AddressKind.WebPage, null, at, Page: await ReadPageAsync(response.Content, limit.Token).ConfigureAwait(false));
            return new(AddressKind.Problem,
                $"That address sends {(type.Length > 0 ? type : "something unnamed")}, not a stream or a station's page.", at);
        }
        catch (HttpRequestException e) when (e.HttpRequestError is HttpRequestError.NameResolutionError
                                                 or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError)
        {
            AppLog.Warn($"Nothing answered at {address}: {e.Message}");
            return new(AddressKind.Problem, $"Nothing answered at {address.Authority}. Check the address.", address);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            // Connected, but the answer wasn't HTTP that could be read, or it broke off.
            AppLog.Warn($"{address} answered in a way that couldn't be read: {e.Message}");
            return new(AddressKind.Unasked, null, address);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new(AddressKind.Problem, $"{address.Authority} didn't answer within {AskTime.TotalSeconds:0} seconds.", address);
        }
    }

    /// <summary>
    /// One scan over the address: what it says about itself, what the station's page says (the
    /// address when it is one, else <paramref name="website"/> or the site a stream names), then what
    /// the Radio Browser directory lists under <paramref name="name"/> or the first name found.
    /// Each step is reported through <paramref name="progress"/>.
    /// </summary>
    public static async Task<StationScan> ScanAsync(Uri address, string website, string name, RadioBrowserClient api,
        IProgress<string> progress, CancellationToken cancel)
    {
        var found = new Finds();
        Tuning? frequency = null;
        string? site = null;

        progress.Report($"Asking {address.Authority} what it sends…");
        var answer = await AskAsync(address, cancel).ConfigureAwait(false);
        if (answer.Kind == AddressKind.Stream)
        {
            // The address as given, not where it redirected: a stream's redirect often names one
            // server of many, good for this one play.
            found.Stream(address.AbsoluteUri, Label(answer.At, answer.ContentType), "the address itself", true);
            found.Name(answer.IcyName);
            // "Soul/Jazz; Funk" gives soul, jazz and funk.
            foreach (var genre in (answer.IcyGenre ?? "").Split([',', ';', '/']))
                found.Genre(genre);
            frequency = Frequency.Find(answer.IcyName ?? "", answer.IcyGenre ?? "");
        }

        var page = answer;
        if (answer.Kind != AddressKind.WebPage
            && (SafeUrl.TryWeb(website.Trim(), out var other, true) || SafeUrl.TryWeb(answer.IcyUrl, out other, true)))
        {
            progress.Report($"Reading {other.Authority}…");
            page = await AskAsync(other, cancel).ConfigureAwait(false);
        }
        if (page is { Kind: AddressKind.WebPage, Page: { } html })
        {
            site = page.At.AbsoluteUri;
            frequency ??= ReadPage(html, page.At, found);
        }

        var asked = name.Trim().Length > 0 ? name.Trim() : found.Names.FirstOrDefault();
        string? countryCode = null, state = null;
        if (asked is not null)
        {
            progress.Report($"Asking the Radio Browser directory about {asked}…");
            foreach (var s in await DirectoryAsync(api, asked, site, answer.At, cancel).ConfigureAwait(false))
            {
                found.Stream(s.StreamUrl, $"{(s.Codec.Length > 0 ? s.Codec : "stream")} on {HostOf(s.StreamUrl)}", "the Radio Browser directory", false);
                found.Logo(s.Favicon, "the Radio Browser directory", false);
                found.Name(s.Name);
                foreach (var tag in StationCatalog.TagsOf(s))
                    found.Genre(tag);
                if (s.CountryCode.Length == 2) countryCode ??= s.CountryCode.ToUpperInvariant();
                if (s.State.Trim().Length > 0) state ??= s.State.Trim();
                frequency ??= Frequency.Find(s.Name, s.Tags);
                if (SafeUrl.TryWeb(s.Homepage, out var home, false)) site ??= home.AbsoluteUri;
            }
        }

        return new StationScan(answer.Kind, answer.Problem, site, found.Streams,
            [.. found.Logos.OrderBy(l => l.Rank).Select(l => l.Logo)], found.Names, found.Genres,
            countryCode, state, frequency);
    }

    /// <summary>
    /// The directory's entries for this station: the same stream, a homepage on the same site, or
    /// the same name. A directory that can't be reached gives none, so the scan keeps what it had.
    /// </summary>
    private static async Task<IEnumerable<Station>> DirectoryAsync(RadioBrowserClient api, string name, string? site,
        Uri stream, CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(DirectoryTime);
        List<Station> stations;
        try
        {
            // WaitAsync lets go even of a lookup that ignores the token, such as the client's search
            // for its mirrors.
            stations = await api.SearchAsync(name, limit.Token).WaitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || (e is OperationCanceledException && !cancel.IsCancellationRequested))
        {
            AppLog.Warn($"The Radio Browser directory couldn't be asked about {name}: {e.Message}");
            return [];
        }
        var siteHost = HostOf(site);
        return stations.Where(s =>
                s.StreamUrl.TrimEnd('/').Equals(stream.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                || (siteHost.Length > 0 && HostOf(s.Homepage) == siteHost)
                || s.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Take(MaxDirectoryMatches);
    }

    /// <summary>
    /// Searches a page for stream links, logos, names and genres, and returns any frequency it
    /// names: first in its title and descriptions, then anywhere in its text.
    /// </summary>
    private static Tuning? ReadPage(string html, Uri at, Finds found)
    {
        var host = at.Authority;
        string? siteName = null, title = null;
        List<string> heads = [];
        foreach (Match tag in Tags().Matches(html))
        {
            var name = tag.Groups[1].Value.ToLowerInvariant();
            Dictionary<string, string> attributes = new(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in Attributes().Matches(tag.Groups[2].Value))
                attributes.TryAdd(a.Groups[1].Value, WebUtility.HtmlDecode(a.Groups[2].Value + a.Groups[3].Value).Trim());
            string Of(string key) => attributes.GetValueOrDefault(key) ?? "";
            // An empty href would resolve to the page itself, so it is no link.
            var target = Of(name is "a" or "link" ? "href" : "src");
            var link = target.Length > 0 && Uri.TryCreate(at, target, out var u) ? u : null;
            switch (name)
            {
                case "audio" or "source" when link is not null:
                    found.Stream(link.AbsoluteUri, Label(link, null), $"the player on {host}", true);
                    break;
                case "a" when link is not null && LooksLikeStream(link):
                    found.Stream(link.AbsoluteUri, Label(link, null), $"a link on {host}", true);
                    break;
                case "link" when link is not null && Of("rel").Contains("icon", StringComparison.OrdinalIgnoreCase):
                    found.Logo(link.AbsoluteUri, $"the icon of {host}", true, Of("rel").Contains("apple-touch") ? 0 : 3);
                    break;
                case "img" when link is not null && (Of("alt") + Of("class") + Of("id") + link.AbsolutePath).Contains("logo", StringComparison.OrdinalIgnoreCase):
                    found.Logo(link.AbsoluteUri, $"the logo on {host}", true, 1);
                    break;
                case "meta":
                    var key = (Of("property") + Of("name")).ToLowerInvariant();
                    var content = Of("content");
                    if (key == "og:image" && content.Length > 0 && Uri.TryCreate(at, content, out var image))
                        found.Logo(image.AbsoluteUri, $"the preview picture of {host}", true, 2);
                    if (key == "og:site_name") siteName = content;
                    if (key is "og:title" or "description" or "og:description" or "keywords") heads.Add(content);
                    break;
            }
        }
        if (Title().Match(html) is { Success: true } t) title = WebUtility.HtmlDecode(t.Groups[1].Value).Trim();
        found.Name(siteName);
        found.Name(title);

        heads.InsertRange(0, [siteName ?? "", title ?? ""]);
        var said = string.Join(" · ", heads);
        foreach (var genre in KnownGenres)
        {
            if (Regex.IsMatch(said, $@"(?i)(?<!\w){Regex.Escape(genre)}(?!\w)")) found.Genre(genre);
        }

        // A player set up in a script names its stream there: stream: "https://cdn.example.com/live.aac".
        foreach (Match m in StreamAddress().Matches(html))
        {
            var address = WebUtility.HtmlDecode(m.Value);
            if (Uri.TryCreate(address, UriKind.Absolute, out var written))
                found.Stream(address, Label(written, null), $"the page of {host}", true);
        }

        // Scripts and styles are left out of the text, so a version number or a colour is no frequency.
        var text = WebUtility.HtmlDecode(Markup().Replace(Hidden().Replace(html, " "), " "));
        return Frequency.Find(said, text);
    }

    /// <summary>A link is taken for a stream by its ending (.mp3, .pls) or, with none, by "stream" in it.</summary>
    private static bool LooksLikeStream(Uri link)
    {
        var ending = Path.GetExtension(link.AbsolutePath).ToLowerInvariant();
        return StreamEndings.Contains(ending)
            || (ending.Length == 0 && (link.Host + link.AbsolutePath).Contains("stream", StringComparison.OrdinalIgnoreCase));
    }

    private static readonly string[] StreamEndings = [".mp3", ".aac", ".aacp", ".m3u8", ".pls", ".m3u", ".ogg", ".opus"];

    private static bool IsStreamType(string type) =>
        type.StartsWith("audio/", StringComparison.Ordinal)
        || type is "application/ogg" or "application/vnd.apple.mpegurl" or "application/x-mpegurl" or "application/pls+xml";

    /// <summary>"MP3 on stream.example.com", from the address's ending or else its content type.</summary>
    private static string Label(Uri url, string? type)
    {
        var kind = Path.GetExtension(url.AbsolutePath).ToLowerInvariant() switch
        {
            ".mp3" => "MP3",
            ".aac" or ".aacp" => "AAC",
            ".m3u8" => "HLS",
            ".ogg" or ".opus" => "Ogg",
            ".pls" => "PLS playlist",
            ".m3u" => "M3U playlist",
            _ => type switch
            {
                "audio/mpeg" => "MP3",
                "audio/aac" or "audio/aacp" => "AAC",
                "application/ogg" or "audio/ogg" => "Ogg",
                "application/vnd.apple.mpegurl" or "application/x-mpegurl" => "HLS",
                _ => "stream",
            },
        };
        return $"{kind} on {url.Authority}";
    }

    /// <summary>"example.com" for "https://www.example.com/live"; "" for no address.</summary>
    private static string HostOf(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return "";
        var host = u.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>Reads a page's first <see cref="MaxPageBytes"/> as the charset it names, or UTF-8.</summary>
    private static async Task<string> ReadPageAsync(HttpContent content, CancellationToken cancel)
    {
        await using var body = await content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        var buffer = new byte[MaxPageBytes];
        int total = 0, read;
        while (total < buffer.Length && (read = await body.ReadAsync(buffer.AsMemory(total), cancel).ConfigureAwait(false)) > 0)
            total += read;
        Encoding encoding;
        try { encoding = Encoding.GetEncoding(content.Headers.ContentType?.CharSet?.Trim('"') ?? "utf-8"); }
        catch (ArgumentException) { encoding = Encoding.UTF8; }
        return encoding.GetString(buffer, 0, total);
    }

    /// <summary>What a scan has found so far, each thing once and in the order it was found.</summary>
    private sealed class Finds
    {
        public List<StreamCandidate> Streams { get; } = [];
        public List<(LogoCandidate Logo, int Rank)> Logos { get; } = [];
        public List<string> Names { get; } = [];
        public List<string> Genres { get; } = [];

        /// <summary>
        /// Only an http or https address is kept: "javascript:" and the like are dropped. The
        /// user's own page may lead into the local network; the directory's entries may not.
        /// </summary>
        public void Stream(string url, string label, string source, bool allowLocal)
        {
            if (SafeUrl.TryWeb(url, out var u, allowLocal) && !Streams.Any(s => s.Url == u.AbsoluteUri))
                Streams.Add(new(u.AbsoluteUri, label, source));
        }

        /// <summary>A lower rank is a better tile: a touch icon is square and large, a favicon small.</summary>
        public void Logo(string? url, string source, bool allowLocal, int rank = 4)
        {
            if (SafeUrl.TryWeb(url, out var u, allowLocal) && !Logos.Any(l => l.Logo.Url == u.AbsoluteUri))
                Logos.Add((new(u.AbsoluteUri, source), rank));
        }

        public void Name(string? name) => Add(Names, name);

        public void Genre(string? genre) => Add(Genres, genre?.ToLowerInvariant());

        private static void Add(List<string> list, string? text)
        {
            text = text?.Trim();
            if (!string.IsNullOrEmpty(text) && !list.Contains(text, StringComparer.OrdinalIgnoreCase))
                list.Add(text);
        }
    }

    /// <summary>An opening tag of interest and its attributes: &lt;a href="…"&gt;, &lt;meta property="og:image" …&gt;.</summary>
    [GeneratedRegex(@"<(a|audio|source|link|img|meta)\b([^>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex Tags();

    /// <summary>One attribute, quoted either way: href="/live.mp3" or content='Radio One'.</summary>
    [GeneratedRegex(@"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')")]
    private static partial Regex Attributes();

    [GeneratedRegex(@"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase)]
    private static partial Regex Title();

    /// <summary>A full stream address written anywhere, such as in a player's script settings.</summary>
    [GeneratedRegex(@"https?://[^\s""'<>\\]+?\.(?:mp3|aac|m3u8|pls|m3u|ogg|opus)(?:\?[^\s""'<>\\]*)?(?=[\s""'<>\\]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex StreamAddress();

    [GeneratedRegex(@"<(script|style)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Markup();
}
