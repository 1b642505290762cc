using System.IO;

namespace BravoTra.Diagnostics;

/// <summary>
/// The program's log: timestamped lines appended to one file per day in <see cref="Folder"/>,
/// e.g. <c>2026-03-14.log</c> holding <c>2026-03-14 09:41:07.512 INFO  Playing Radio One</c>.
/// Any thread may write; a log that can't be written is dropped rather than thrown into the caller.
/// </summary>
public static class AppLog
{
    /// <summary>Held while a line is appended, so lines from several threads never interleave.</summary>
    private static readonly Lock Gate = new();

    /// <summary>The log directory, in the program's local data folder
    /// (on Windows <c>%LOCALAPPDATA%\FMBrowser\Logs</c>).</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FMBrowser", "Logs");

    /// <summary>Records something that happened as expected.</summary>
    public static void Info(string message) => Write("INFO ", message);

    /// <summary>Records something that went wrong but was dealt with; the exception, when given,
    /// is written in full (type, message and stack) on the lines below.</summary>
    public static void Warn(string message, Exception? error = null) =>
        Write("WARN ", error is null ? message : message + Environment.NewLine + error);

    private static void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{now:yyyy-MM-dd}.log"), line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A full disk or a locked file mustn't turn logging into a second failure: the
                // line goes to the trace output instead (seen in a debugger) and the program carries on.
                System.Diagnostics.Trace.WriteLine($"Couldn't write the log ({e.Message}): {line}");
            }
        }
    }
}
