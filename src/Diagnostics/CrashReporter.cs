using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace BravoTra.Diagnostics;

/// <summary>How a "Send logs" ended.</summary>
public enum SendLogsOutcome
{
    /// <summary>The server took the logs and answered with a report number.</summary>
    Sent,
    /// <summary>The logs couldn't be sent: no network, a refusal, or an answer that isn't a number.</summary>
    Failed,
    /// <summary>There were no log files to send, so nothing was posted.</summary>
    NothingToSend,
}

/// <summary>
/// What the program knows about itself when something goes wrong: its version, a record of
/// errors it handled, the user's choice about crash reports, and the "Send logs" upload.
/// </summary>
public static class CrashReporter
{
    /// <summary>The maker's support address; the logs are posted here.</summary>
    private static readonly Uri Service = new("https://fmbrowser.example/support/logs/");

    /// <summary>Only the newest files are sent (one per day), so a years-old log folder
    /// doesn't become a huge upload.</summary>
    private const int MostFiles = 7;

    /// <summary>The running build's version, e.g. "1.0.0": the program's own (the entry assembly),
    /// or this library's when there is no entry assembly. Set before <see cref="Http"/>, whose
    /// User-Agent carries it (static fields start in the order they are written).</summary>
    public static string Version { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(CrashReporter).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Redirects aren't followed, so a 3xx comes back as its own status and counts as a failure.</summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Where the choice about crash reports is kept between runs: "on" or "off".</summary>
    private static readonly string ChoiceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FMBrowser", "crash-reports.txt");

    /// <summary>
    /// Whether crash reports go to the maker without asking: null until the user has chosen,
    /// then true or false, kept between runs. Anything but true counts as off.
    /// </summary>
    public static bool? AutoSend
    {
        get
        {
            try
            {
                return File.Exists(ChoiceFile) ? File.ReadAllText(ChoiceFile).Trim() == "on" : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Couldn't read the crash-report choice; treating it as off", e);
                return null;
            }
        }
        set
        {
            try
            {
                if (value is { } on)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ChoiceFile)!);
                    File.WriteAllText(ChoiceFile, on ? "on" : "off");
                }
                else File.Delete(ChoiceFile);
                AppLog.Info("Crash reports: " + (value switch { true => "on", false => "off", null => "not asked" }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Couldn't keep the crash-report choice", e);
            }
        }
    }

    /// <summary>Records an error the program caught and carried on from, with what it was doing,
    /// e.g. "Opening the log folder failed" followed by the exception.</summary>
    public static void Handled(Exception e, string whatWasBeingDone) =>
        AppLog.Warn($"{whatWasBeingDone} failed (handled)", e);

    /// <summary>
    /// Posts the newest log files to the support address as multipart form data: a "version" field
    /// and one "logs" file part per log. The server answers with the report number as the whole
    /// body in plain text (e.g. <c>4172</c>), which comes back with <see cref="SendLogsOutcome.Sent"/>.
    /// A network error, a non-success status or a body that isn't a positive number is
    /// <see cref="SendLogsOutcome.Failed"/>; an empty log folder is <see cref="SendLogsOutcome.NothingToSend"/>.
    /// </summary>
    public static async Task<(SendLogsOutcome Outcome, int Number)> SendLogsAsync()
    {
        try
        {
            var files = Directory.Exists(AppLog.Folder)
                ? Directory.GetFiles(AppLog.Folder, "*.log").OrderDescending(StringComparer.Ordinal).Take(MostFiles).ToList()
                : [];
            if (files.Count == 0) return (SendLogsOutcome.NothingToSend, 0);

            using var form = new MultipartFormDataContent { { new StringContent(Version), "version" } };
            foreach (var path in files)
            {
                // Shared for writing: today's file stays open to other threads' log lines meanwhile.
                await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var bytes = new byte[file.Length];
                await file.ReadExactlyAsync(bytes);
                form.Add(new ByteArrayContent(bytes), "logs", Path.GetFileName(path));
            }

            using var response = await Http.PostAsync(Service, form);
            var body = (await response.Content.ReadAsStringAsync()).Trim();
            if (response.IsSuccessStatusCode
                && int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0)
            {
                AppLog.Info($"Sent {files.Count} log file(s) as report #{number}");
                return (SendLogsOutcome.Sent, number);
            }
            AppLog.Warn($"Sending the logs was refused: {(int)response.StatusCode} {body[..Math.Min(body.Length, 200)]}");
            return (SendLogsOutcome.Failed, 0);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // TaskCanceledException is the client's timeout.
            AppLog.Warn("Couldn't send the logs", e);
            return (SendLogsOutcome.Failed, 0);
        }
    }

    private static HttpClient CreateClient()
    {
        HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser/" + Version);
        return client;
    }
}
