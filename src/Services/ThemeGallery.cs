using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

// The theme gallery's client: listings, pictures, theme files, sign-in,
// uploads and reports, all as JSON over one address.
public static class ThemeGallery
{
    internal static bool IsInstalled(long id, string name, IReadOnlyDictionary<long, string> savedAs,
                                     ICollection<long> installedIds, IEnumerable<string> ownNames)
    {
        var own = ownNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A recorded file name decides on its own, even if installedIds lacks the id.
        return savedAs.TryGetValue(id, out var saved) ? own.Contains(saved)
                                                      : installedIds.Contains(id) && own.Contains(name);
    }

    // A fingerprint of exactly what's shared — every colour at the byte the
    // picker works in, the pictures' bytes and the settings that make them
    // show the same way.
    internal static string LookOf(Theme t)
    {
        var sb = new StringBuilder();
        // Only R, G and B go in, so colours differing just in alpha share a look. The order is
        // part of the fingerprint, and reordering it changes every stored look.
        foreach (var c in new[] { t.Accent1, t.Accent2, t.Accent3, t.Top, t.Mid, t.Bottom, t.Card, t.Ink, t.InkSoft, t.InkFaint,
                                  t.InkAccent, t.Stroke })
            sb.Append($"{c.R:x2}{c.G:x2}{c.B:x2};");
        sb.Append(t.CamoShade is { } ? $"{t.CamoShade.Value.R:x2}{t.CamoShade.Value.G:x2}{t.CamoShade.Value.B:x2}" : "-");
        sb.Append($"|{t.Light}|{t.Sky}|{t.Camo}|{t.Flag}|{t.Picture}|");
        if (t.Images is { } im)
        {
            // Invariant culture keeps the decimal point the same in every locale. 0.### rounds to
            // three places, so 0.12345 gives "0.123".
            sb.Append(FormattableString.Invariant($"{im.Strength:0.###}|{im.X:0.###}|{im.Y:0.###}|{im.Size:0.###}|"));
            foreach (var pic in new[] { im.Logo, im.Front, im.Behind, im.Background })
                sb.Append(pic is null ? "-" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pic))).Append('|');
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    // A theme that looks just like one taken from the gallery, or that still
    // bears the name of one whose look isn't known.
    internal static bool IsUnchangedFromGallery(Theme theme, IReadOnlyDictionary<long, string> looks, IReadOnlyDictionary<long, string> savedAs)
    {
        // An empty map skips hashing the theme at all.
        if (looks.Count > 0 && looks.Values.Contains(LookOf(theme)))
            return true;
        // The name fallback counts only ids with no recorded look, compared ignoring case.
        return savedAs.Any(p => !looks.ContainsKey(p.Key) && string.Equals(p.Value, theme.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Redirects aren't followed, so a 3xx comes back as its own status and Send treats it as a
    /// failure.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
    const string LiveService = "https://gallery.example/api/themes/";
    // A local gallery address is used only when it's loopback, so a real
    // address can never be smuggled in.
    public static string Service => App.ThemeGalleryService is { } local
        && Uri.TryCreate(local, UriKind.Absolute, out var uri) && uri.IsLoopback ? local : LiveService;

    public const string TermsUrl = "https://gallery.example/fmbrowser/gallery-terms/";
    // The terms agreed to — bumped when the gallery's rules change.
    public const string TermsVersion = "1";
    public static IReadOnlyList<(string Reason, string Words)> ReportReasons { get; } =
    [
        ("sexual", "Sexual content"), ("hate", "Hateful, violent or harassing"),
        ("marks", "Someone else's logo, brand, team or artwork"),
        ("people", "A real person who hasn't agreed to it"),
        ("ads", "An ad, or a link somewhere it shouldn't go"),
        ("pretend", "Pretends to be BravoTra or another company"),
        ("words", "Its name or description"), ("quality", "It doesn't work (text can't be read, pictures don't fit)"),
        ("other", "Something else"),
    ];
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    const int MaxList = 1 << 20, MaxPreview = 1 << 20;

    // ── reading the gallery ───────────────────────────────────────────────

    public static async Task<GalleryPage> ListAsync(string? query = null, string? tag = null, bool popular = false, int page = 1,
                                                   CancellationToken cancel = default)
    {
        var url = $"{Service}?list&sort={(popular ? "popular" : "new")}&page={page}";
        // The query is trimmed before escaping, but the tag is sent as given.
        if (!string.IsNullOrWhiteSpace(query)) url += "&q=" + Uri.EscapeDataString(query.Trim());
        if (!string.IsNullOrWhiteSpace(tag)) url += "&tag=" + Uri.EscapeDataString(tag);
        return ParseList(await GetText(url, MaxList, null, cancel));
    }

    // null when the thumbnail is gone or somebody swapped it for something
    // that isn't an image — nothing is shown then, and never anything else.
    public static async Task<byte[]?> PreviewAsync(long id, CancellationToken cancel = default)
    {
        var bytes = await GetBytes($"{Service}?preview={id}", MaxPreview, cancel);
        // A null from Check means the bytes pass.
        return ThemeImage.Check(bytes) is null ? bytes : null;
    }

    /// <summary>
    /// ThemeFile.MaxPackageBytes is 8 MiB, enough for a theme file carrying its pictures.
    /// </summary>
    public static async Task<Theme> DownloadAsync(long id, CancellationToken cancel = default) =>
        ThemeFile.ReadFile(await GetBytes($"{Service}?file={id}", ThemeFile.MaxPackageBytes, cancel));

    /// <summary>
    /// The same theme file as DownloadAsync, fetched only to draw its card: it is not counted as an install.
    /// </summary>
    public static async Task<Theme> LookAsync(long id, CancellationToken cancel = default) =>
        ThemeFile.ReadFile(await GetBytes($"{Service}?file={id}", ThemeFile.MaxPackageBytes, cancel, countsInstall: false));

    public static async Task ReportAsync(long id, string reason, string? words, CancellationToken cancel = default) =>
        (await PostJson($"{Service}?report={id}", new { reason, words }, null, cancel)).Dispose();

    public static async Task SendCodeAsync(string email, CancellationToken cancel = default) =>
        (await PostJson(Service + "?code", new { email }, null, cancel)).Dispose();

    // The returned sharer is saved before anything else is told about it.
    public static async Task<Sharer> VerifyAsync(string email, string code, string by, CancellationToken cancel = default)
    {
        using var reply = await PostJson(Service + "?verify", new { email, code, by }, null, cancel);
        var token = reply.RootElement.TryGetProperty("token", out var tok) ? tok.GetString() : null;
        // A missing or wrong-length token throws before anything is saved.
        if (token is null || token.Length != 64)
            throw new GalleryException("The gallery's answer couldn't be read.");
        // The service's "by" wins, and the name asked for is used when it's absent or null.
        var sharer = new Sharer(token, reply.RootElement.TryGetProperty("by", out var given) ? given.GetString() ?? by : by);
        // Saved before returning, so the token isn't lost if the caller fails after this.
        Sharer.Save(sharer);
        return sharer;
    }

    // Returns the new theme's number.
    public static async Task<long> UploadAsync(Sharer sharer, Theme theme, byte[] preview, string? line,
                                               IReadOnlyList<string> tags, CancellationToken cancel = default)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(TermsVersion), "terms" },
            { new StringContent(line ?? ""), "line" },
            { new StringContent(string.Join(", ", tags)), "tags" },
            { new ByteArrayContent(ThemeFile.WriteFile(theme, includeMaker: true)), "theme", "theme.fmtheme" },
            { new ByteArrayContent(preview), "preview", "preview.png" },
        };
        using var reply = await Send(HttpMethod.Post, Service + "?upload", form, sharer, cancel);
        // The id must be a JSON integer, and anything else is reported as unreadable.
        return reply.RootElement.TryGetProperty("id", out var id) && Int(id) is { } n ? n
             : throw new GalleryException("The gallery's answer couldn't be read.");
    }

    public static async Task<IReadOnlyList<SharedTheme>> MineAsync(Sharer sharer, CancellationToken cancel)
    {
        using var reply = await Send(HttpMethod.Get, Service + "?mine", null, sharer, cancel);
        return ParseThemes(reply.RootElement);
    }

    public static async Task SignOutAsync(Sharer sharer)
    {
        // CancellationToken.None keeps a closing window from cutting the sign-out short. A 401
        // here still forgets the token through Send.
        try { using var _ = await Send(HttpMethod.Post, Service + "?signout", null, sharer, CancellationToken.None); }
        catch (GalleryException) { /* already gone this side */ }
    }

    public static async Task WithdrawAsync(Sharer sharer, long id, CancellationToken cancel) =>
        (await Send(HttpMethod.Post, $"{Service}?withdraw={id}", null, sharer, cancel)).Dispose();

    // ── reading ───────────────────────────────────────────────────────────

    internal static GalleryPage ParseList(string json)
    {
        using var doc = Parse(json);
        var root = doc.RootElement;
        var tags = new List<(string Name, int Themes)>();
        if (root.TryGetProperty("tags", out var t) && t.ValueKind == JsonValueKind.Object)
            foreach (var prop in t.EnumerateObject())
                if (ThemeFile.CleanTag(prop.Name) is { } name && Int(prop.Value) is { } n && tags.Count < 60)
                    tags.Add((name, (int)n));
        return new GalleryPage(ParseThemes(root),
            root.TryGetProperty("more", out var more) && more.ValueKind == JsonValueKind.True, tags);
    }

    internal static IReadOnlyList<SharedTheme> ParseThemes(JsonElement root)
    {
        var themes = new List<SharedTheme>();
        // A reply with no themes array gives an empty list, not an error.
        if (!root.TryGetProperty("themes", out var arr) || arr.ValueKind != JsonValueKind.Array) return themes;
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out var idE) || Int(idE) is not { } id || id < 1)
                continue;
            if (ThemeFile.CleanName(Str(e, "name")) is not { } name) continue;
            var tags = e.TryGetProperty("tags", out var tagsE) && tagsE.ValueKind == JsonValueKind.Array
                ? ThemeFile.ParseTags(string.Join(",", tagsE.EnumerateArray()
                      .Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())))
                : Array.Empty<string>();
            // A missing or unknown status is shown as approved.
            var status = Str(e, "status") is "pending" or "approved" or "rejected" or "removed" ? Str(e, "status")! : "approved";
            themes.Add(new SharedTheme(id, name, Clean(Str(e, "line"), 120), tags,
                ThemeFile.CleanName(Str(e, "by")) ?? "Someone",
                e.TryGetProperty("installs", out var ins) && Int(ins) is { } n ? (int)Math.Clamp(n, 0, int.MaxValue) : 0,
                Clean(Str(e, "shared"), 10) ?? "",
                e.TryGetProperty("pictures", out var pic) && pic.ValueKind == JsonValueKind.True,
                status, Clean(Str(e, "reason"), 600)));
        }
        return themes;
    }

    // What the service said when it refused, in its own words.
    internal static string ErrorOf(string body, int status)
    {
        try
        {
            // A body that isn't JSON, including an empty one, falls back to the status text. No
            // "ok" is required here.
            using var doc = JsonDocument.Parse(body ?? "");
            if (Str(doc.RootElement, "error") is { Length: > 0 } say) return Clean(say, 200) ?? say;
        }
        catch (JsonException) { }
        return status == 429 ? "Too many tries. Try again later." : $"The gallery couldn't do that right now ({status}).";
    }

    // Text that arrived from outside is rendered in XAML: no control
    // characters, no leading or trailing space, and no giant strings.
    static string? Clean(string? s, int max)
    {
        if (s is null) return null;
        // Controls are removed before trimming, so text made only of spaces and controls becomes
        // null.
        var t = new string(s.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        // For example, a 130-character line with max 120 keeps its first 120 characters.
        return t.Length == 0 ? null : t.Length <= max ? t : t[..max];
    }

    // Integers only — a JSON 1.5 is not an id.
    static long? Int(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? n : null;
    static string? Str(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // Only an object with "ok": true counts as an answer; anything else
    // couldn't be read.
    static JsonDocument Parse(string json)
    {
        try
        {
            // Nesting deeper than 8 throws JsonException and is reported as unreadable.
            var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return doc;
            // The caller never receives this document, so it is disposed here before the throw.
            doc.Dispose();
        }
        catch (JsonException) { }
        throw new GalleryException("The gallery's answer couldn't be read.");
    }

    // ── the connection ────────────────────────────────────────────────────

    static async Task<string> GetText(string url, int max, Sharer? sharer, CancellationToken cancel)
    {
        using var doc = await Send(HttpMethod.Get, url, null, sharer, cancel, max);
        // ParseList parses this text again, so the "ok" check runs twice.
        return doc.RootElement.GetRawText();
    }

    static Task<JsonDocument> PostJson(string url, object body, Sharer? sharer, CancellationToken cancel) =>
        Send(HttpMethod.Post, url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), sharer, cancel);

    static async Task<JsonDocument> Send(HttpMethod method, string url, HttpContent? content, Sharer? sharer, CancellationToken cancel, int max = MaxList)
    {
        var (status, bytes) = await Request(method, url, content, sharer, max, cancel);
        // The body is decoded before the status check so a refusal's error text can be read.
        var body = Encoding.UTF8.GetString(bytes);
        if (status is < 200 or >= 300)
        {
            // Only a request that carried a token can lose it. An anonymous 401 leaves the saved
            // sharer alone.
            if (status == 401 && sharer is not null) Sharer.Forget(); // forget the token that isn't theirs any more
            throw new GalleryException(ErrorOf(body, status));
        }
        return Parse(body);
    }

    // A picture to look at, rather than a reply to pick apart.
    static async Task<byte[]> GetBytes(string url, int max, CancellationToken cancel, bool countsInstall = true)
    {
        var (status, bytes) = await Request(HttpMethod.Get, url, null, null, max, cancel, countsInstall);
        // On success the bytes are returned raw, with no JSON or "ok" check.
        if (status is < 200 or >= 300) throw new GalleryException(ErrorOf(Encoding.UTF8.GetString(bytes), status));
        return bytes;
    }

    // ── the connection, bytes-in bytes-out ────────────────────────────────
    // A reply is read only up to max: its declared Content-Length is checked
    // before a byte is taken, and a chunked reply that names no length is
    // counted as it arrives.

    internal static async Task<(int Status, byte[] Bytes)> Request(HttpMethod method, string url, HttpContent? content, Sharer? sharer, int max, CancellationToken cancel, bool countsInstall = true)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.UserAgent.ParseAdd("FMBrowser/" + UpdateCheck.Running);
        if (countsInstall) request.Headers.Add("X-FMBrowser", "1");
        if (sharer is not null) request.Headers.Authorization = new("Bearer", sharer.Token);
        try
        {
            // ResponseHeadersRead stops HttpClient from buffering the whole body itself, so the
            // size limit below applies while the reply is read.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (response.Content.Headers.ContentLength is { } declared && declared > max)
                throw new GalleryException("The gallery sent more than FM Browser takes.");
            // The client's timeout ends with the headers, so reading the body gets one of its own.
            using var reading = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            reading.CancelAfter(Http.Timeout);
            await using var stream = await response.Content.ReadAsStreamAsync(reading.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(chunk, reading.Token)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // The check runs after each write, so up to one 81920-byte chunk past max can be
                // buffered before the reply is refused.
                if (buffer.Length > max)
                    throw new GalleryException("The gallery sent more than FM Browser takes.");
            }
            return ((int)response.StatusCode, buffer.ToArray());
        }
        // A connection dropped while the body is read ends in an IOException rather than an
        // HttpRequestException.
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            AppLog.Warn("Theme gallery: " + ex.Message);
            throw new GalleryException("The gallery can't be reached. Check the connection and try again.");
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new GalleryException("The gallery took too long to answer. Try again.");
        }
    }
}
