using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

internal sealed record StatusSource(StatusKind Kind, Uri Address, string Mount);

internal static class StatusTitle
{
    /// <summary>
    /// The body is read in 8 KiB blocks until it reaches this size, so it can exceed it by up to
    /// 8191 bytes.
    /// </summary>
    private const int MaxBytes = 1048576;

    private static readonly TimeSpan Shared = TimeSpan.FromSeconds(20);
    private static readonly HttpClient Http = CreateClient(false);
    private static readonly HttpClient HttpLocal = CreateClient(true);
    private static readonly Dictionary<Uri, (DateTime At, string? Title)> Recent = [];

    private static HttpClient CreateClient(bool allowLocal)
    {
        // The allowLocal setting is fixed into the handler when it is built, so each setting has
        // its own client, shared by every call.
        SocketsHttpHandler handler = SafeUrl.Handler(allowLocal);
        handler.ConnectTimeout = TimeSpan.FromSeconds(6);
        HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + CrashReporter.Version);
        return client;
    }

    /// <summary>
    /// The two conventions anticipated, each with the address a player should try first.
    /// A stream at the root, at <c>/;</c> or under <c>/stream</c> looks like SHOUTcast and
    /// asks its <c>/stats</c> first; any other address asks Icecast's
    /// <c>/status-json.xsl</c> first.
    /// </summary>
    public static IEnumerable<StatusSource> Candidates(Uri stream)
    {
        string path = stream.AbsolutePath;

        // Query and fragment are dropped because the status page belongs to the whole server. A
        // root stream gives the mount "", which ParseIcecast lets match a lone source.
        StatusSource ice2 = new(
            StatusKind.Icecast,
            new UriBuilder(stream) { Path = "/status-json.xsl", Query = "", Fragment = "" }.Uri,
            Mount(path));
        // The stream's own query is replaced by the stream number and a request for JSON.
        StatusSource shout = new(StatusKind.Shoutcast,
            new UriBuilder(stream) { Path = "/stats", Query = $"sid={SidOf(stream)}&json=1", Fragment = "" }.Uri,
            "");

        // For example, "/;stream.mp3" and "/stream/2" ask SHOUTcast first, and "/live" asks
        // Icecast first with the mount "/live".
        if (path is "/" or "" || path.StartsWith("/;", StringComparison.Ordinal)
                              || path.StartsWith("/stream", StringComparison.OrdinalIgnoreCase))
            return [shout, ice2];

        return [ice2, shout];
    }

    /// <summary>
    /// Which stream a SHOUTcast address serves, by where the URL points: a
    /// <c>/stream/N</c> path, else a <c>sid</c> query parameter, else the first stream.
    /// </summary>
    public static int SidOf(Uri stream)
    {
        string[] segments = stream.AbsolutePath.Split('/',
            StringSplitOptions.RemoveEmptyEntries);
        // Only 1 to 999 is accepted, so "/stream/0" or "?sid=1000" ends in the default of 1.
        if (segments.Length >= 2
                && segments[0].Equals("stream", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(segments[1], out int numbered)
                && numbered is > 0 and < 1000)
            return numbered;

        foreach (string pair in stream.Query.TrimStart('?').Split('&'))
        {
            if (pair.StartsWith("sid=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(pair[4..], out int sid) && sid is > 0 and < 1000)
                return sid;
        }
        return 1;
    }

    /// <summary>
    /// A mount is compared case-insensitively and without a trailing slash.
    /// </summary>
    public static string Mount(string path) => path.TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// The first convention that has an answer. Neither is guaranteed to be served, and
    /// a server that serves the wrong one, or none, is the common case rather than an
    /// error.
    /// </summary>
    public static async Task<(StatusSource Source, string Title)?> FindAsync(
            Uri stream, bool allowLocal, CancellationToken cancel)
    {
        foreach (StatusSource source in Candidates(stream))
        {
            string? body = await FetchAsync(source.Address, allowLocal, cancel).ConfigureAwait(false);
            // A document that parses for one convention ends the search; the other is tried only
            // after a failed fetch or parse.
            if (body is not null && Parse(source, body) is { OK: true } parsed)
                return (source, parsed.Title!);
        }
        return null;
    }

    public static async Task<(bool OK, string? Title)> ReadAsync(
            StatusSource source, bool allowLocal, CancellationToken cancel)
    {
        string? body = await FetchAsync(source.Address, allowLocal, cancel).ConfigureAwait(false);
        return body is null ? (false, null) : Parse(source, body);
    }

    public static (bool OK, string? Title) Parse(StatusSource source, string text) =>
        source.Kind == StatusKind.Icecast
            ? ParseIcecast(text, source.Mount)
            : ParseShoutcast(text);

    /// <summary>
    /// <c>/status-json.xsl</c>. A server with more than one source answers with an array,
    /// otherwise a bare object, and a failed mount with nothing at all but a 400.
    /// </summary>
    public static (bool OK, string? Title) ParseIcecast(string json, string mount)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("icestats", out JsonElement stats)
                || !stats.TryGetProperty("source", out JsonElement source))
                return (false, null);

            // The source whose listen URL is this mount.
            List<JsonElement> sources = source.ValueKind == JsonValueKind.Array ? [.. source.EnumerateArray()]
                : source.ValueKind == JsonValueKind.Object ? [source] : [];
            JsonElement? chosen = null;
            // With no break, the last source matching the mount is the one chosen.
            foreach (JsonElement candidate in sources)
            {
                string? listenerUrl = Text(candidate, "listenurl");
                if (listenerUrl is not null && Uri.TryCreate(listenerUrl, UriKind.Absolute, out Uri? mounted)
                    && Mount(mounted.AbsolutePath) == mount)
                    chosen = candidate;
            }
            // An unmounted status address describes the server as a whole; with one
            // source there is then exactly one stream to answer for, and a caller with a
            // mount of its own never matches it.
            if (chosen is null && mount.Length == 0 && sources.Count == 1) chosen = sources[0];
            if (chosen is not { } entry) return (false, null);

            // Icecast keeps the display string and the structured fields apart. When
            // they agree the artist is repeated inside the title, and a player that
            // joins the two shows it doubled.
            string? title = Text(entry, "title") ?? Text(entry, "yp_currently_playing");
            string? artist = Text(entry, "artist");
            // For example, artist "Nina" with title "Song" gives "Nina - Song", while a title of
            // "Nina - Song" is left as it is.
            if (artist is { Length: > 0 } && title is { Length: > 0 }
                    && !title.Contains(artist, StringComparison.OrdinalIgnoreCase))
                title = $"{artist} - {title}";

            return (true, Tidy(title));
        }
        catch (JsonException) { return (false, null); }
    }

    public static (bool OK, string? Title) ParseShoutcast(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // SHOUTcast answers 200 with HTML for most mistakes, so a bare 200 decides
            // nothing.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("streamstatus", out _)) return (false, null);

            return (true, Tidy(Text(root, "songtitle")));
        }
        catch (JsonException) { return (false, null); }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Whether a response's media type can carry a status document rather than audio.
    /// </summary>
    public static bool IsText(string mediaType) =>
        mediaType.Length == 0 || mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
        || mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)
        || mediaType.Contains("javascript", StringComparison.OrdinalIgnoreCase);

    private static string? Tidy(string? title)
    {
        string? clean = IcyTitle.Clean(title);
        // A title of only dashes and spaces, such as " - ", counts as no title.
        return clean is not null && clean.Trim('-', ' ').Length > 0 ? clean : null;
    }

    private static async Task<string?> FetchAsync(
            Uri address, bool allowLocal, CancellationToken cancel)
    {
        HttpClient client = allowLocal ? HttpLocal : Http;
        try
        {
            using HttpResponseMessage response = await client.GetAsync(
                address, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // An address that answers with the audio itself is not a status page.
            if (!IsText((response.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant()))
                return null;
            using Stream stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            using MemoryStream buffer = new();
            byte[] block = new byte[8192];
            // The length is checked before each read, so the buffer stops growing once it has
            // reached MaxBytes.
            for (int read;
                    buffer.Length < MaxBytes
                        && (read = await stream.ReadAsync(block, cancel).ConfigureAwait(false)) > 0; )
                buffer.Write(block, 0, read);
            // The body is decoded as UTF-8 whatever charset the response declares.
            return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        }
        // The client's own timeout is no answer, like any other failure; only the caller's cancel
        // is passed on.
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }
}
