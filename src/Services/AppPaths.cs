using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FMBrowser.Services;

/// <summary>Where the program keeps its files: one folder in the user's local application data.</summary>
internal static class AppPaths
{
    /// <summary>The program's data folder; a test points it somewhere of its own.</summary>
    internal static string Data { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FMBrowser");

    public static string Settings => Path.Combine(Data, "settings.json");
    public static string Logos => Path.Combine(Data, "Logos");
    public static string Cache => Path.Combine(Data, "Cache");
}

/// <summary>How the program reads and writes JSON: the directory's answers and its own files.</summary>
internal static class AppJson
{
    /// <summary>
    /// Enums are written by name, so a settings file stays readable and survives reordering;
    /// numbers sent as text are read too.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
