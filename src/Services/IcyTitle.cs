using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

/// <summary>The live title an Icecast/SHOUTcast stream reports about its current track.</summary>
internal static partial class IcyTitle
{
    static readonly HttpClient Http = CreateClient(false), HttpLocal = CreateClient(true);

    static HttpClient CreateClient(bool allowLocal)
    {
        SocketsHttpHandler handler = SafeUrl.Handler(allowLocal);
        handler.AllowAutoRedirect = false;   // redirected into the LAN after validation is a hole, not a feature
        handler.ConnectTimeout = TimeSpan.FromSeconds(10);
        HttpClient client = new(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),   // a live stream never ends: this cap is what returns the thread
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + CrashReporter.Version);
        return client;
    }

    private const int MaxInterval = 256 * 1024, MaxBlocks = 2;   // a metaint beyond 256 KB is a bogus header

    private const int MaxRedirects = 5;

    /// <summary>
    /// What <paramref name="stream"/> is playing now, asked of the stream itself. Not answered where
    /// the server refuses, redirects too often or out of bounds, or sends no usable <c>icy-metaint</c>:
    /// such a stream gives no titles to ask for. Answered with a null title where the metadata
    /// carries none. A connection that fails or times out throws.
    /// </summary>
    internal static async Task<(bool Answered, string? Title)> ReadAsync(Uri stream, bool allowLocal, CancellationToken cancel)
    {
        var client = allowLocal ? HttpLocal : Http;
        // The client's timeout covers each request's headers; this one also covers the redirects
        // and the body, which a live stream never ends on its own.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(client.Timeout);
        try
        {
            var at = stream;
            for (var redirects = 0; ; redirects++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, at);
                request.Headers.Add("Icy-MetaData", "1");   // without it the server sends audio alone
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);

                // Each target is held to the same rule as the first address: a public stream
                // redirecting to http://192.168.1.1/ is not followed.
                if ((int)response.StatusCode is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location)
                {
                    if (redirects == MaxRedirects || !SafeUrl.TryWeb(new Uri(at, location).AbsoluteUri, out var next, allowLocal))
                        return (false, null);
                    at = next;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    return (false, null);

                if (!response.Headers.TryGetValues("icy-metaint", out var values)
                    || !int.TryParse(values.FirstOrDefault(), out var interval)
                    || interval is <= 0 or > MaxInterval)
                    return (false, null);

                await using var body = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
                return (true, await ReadTitleAsync(body, interval, limit.Token).ConfigureAwait(false));
            }
        }
        catch (OperationCanceledException e) when (!cancel.IsCancellationRequested)
        {
            // Out of time, not called off: a failure, so it is not taken for the caller's own cancel.
            throw new TimeoutException($"{stream} gave no title within {client.Timeout.TotalSeconds:0} s", e);
        }
    }

    /// <summary>One record of a metadata frame: a count byte and count*16 bytes of text, waited for whole.</summary>
    internal static async Task<string?> ReadTitleAsync(System.IO.Stream body, int interval, CancellationToken cancel = default)
    {
        // These audio bytes are only skipped. A 16 KB buffer is enough whatever the interval.
        byte[] audio = new byte[Math.Min(interval, 16 * 1024)];
        for (int block = 0; block < MaxBlocks; block++)
        {
            for (int left = interval; left > 0;)
            {
                // Never reading past `left` keeps the stream aligned on the count byte that
                // follows the audio.
                int read = await body.ReadAsync(audio.AsMemory(0, Math.Min(left, audio.Length)), cancel).ConfigureAwait(false);
                if (read == 0)
                    return null;
                left -= read;
            }

            // The record length in 16-byte units, so at most 255 * 16 = 4080 bytes.
            int count = body.ReadByte();
            if (count < 0)
                return null;
            if (count > 0)
            {
                byte[] metadata = new byte[count * 16];
                await body.ReadExactlyAsync(metadata.AsMemory(), cancel).ConfigureAwait(false);  // all of it, or no title
                return ParseStreamTitle(metadata);
            }
            // A zero-length record carries no title: the next block may.
        }
        return null;
    }

    /// <summary>The title inside a metadata record's <c>StreamTitle='…';</c> field.</summary>
    internal static string? ParseStreamTitle(byte[] block)
    {
        string text;
        try
        {
            // Throwing on bad bytes lets non-UTF-8 text fall back to Latin-1 instead of showing
            // replacement characters.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(block);
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.Latin1.GetString(block);   // not UTF-8: read it as Latin-1
        }

        // Records are padded with NULs up to a multiple of 16 bytes.
        text = text.TrimEnd('\0');
        const string Tag = "StreamTitle='";
        int start = text.IndexOf(Tag, StringComparison.Ordinal);
        if (start < 0)
            return null;
        start += Tag.Length;

        // The field ends at "';", not at the first quote, so an apostrophe survives:
        // StreamTitle='Don't Stop'; gives "Don't Stop".
        int end = text.IndexOf("';", start, StringComparison.Ordinal);
        if (end < 0)
            end = text.LastIndexOf('\'');   // no clean end: the record's own last quote
        if (end < start)
            end = text.Length;              // nor one at all

        string? title = Clean(text[start..end]);
        // A title of nothing but dashes and spaces is not a song.
        return title is { Length: > 0 } c && c.Trim('-', ' ').Length > 0 ? c : null;
    }

    /// <summary>
    /// What a record's text is: a plain string, or <c>key="value"</c> fields, from which the text or title
    /// and the artist are shown.
    /// </summary>
    internal static string? Clean(string raw)
    {
        if (raw is null)
            return null;
        var s = raw.Trim();
        // Text without key="value" fields is shown as it stands.
        if (!s.Contains("=\"", StringComparison.Ordinal))
            return s.Length == 0 ? null : s;

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in Fields().Matches(s))
            fields.TryAdd(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value.Trim());
        if (fields.Count == 0)
            return s;

        // The text before the first field stands in for the artist.
        string head = s[..Fields().Match(s).Index].Trim().TrimEnd('-', '–', ' ').Trim();

        // text= wins over title=. So 'Artist X - text="Song Y"' shows "Artist X - Song Y".
        string title = fields.GetValueOrDefault("text") ?? fields.GetValueOrDefault("title") ?? "";
        string artist = fields.GetValueOrDefault("artist") is { Length: > 0 } a ? a : head;
        string shown = title.Length > 0 && artist.Length > 0 ? artist + " - " + title
                     : title.Length > 0 ? title : artist;
        return shown.Length == 0 ? null : shown;
    }

    [GeneratedRegex("(\\w+)=\"([^\"]*)\"")]
    private static partial Regex Fields();
}
