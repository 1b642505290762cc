using System.IO;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

/// <summary>
/// Someone signed in to the theme gallery: the token the gallery gave them and the name their
/// themes are shared under. Kept in the data folder as <c>sharer.json</c> only while it is in use,
/// so a share interrupted half-way can still be signed out the next time the Themes page opens.
/// </summary>
public sealed record Sharer(string Token, string By)
{
    private static string FilePath => Path.Combine(AppPaths.Data, "sharer.json");

    /// <summary>Keeps the sharer on disk. A disk that refuses is logged: the share goes on with the token in hand.</summary>
    public static void Save(Sharer sharer)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(sharer, AppJson.Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't save the gallery sign-in", e);
        }
    }

    /// <summary>The saved sharer; null when there is none or the file can't be read as one.</summary>
    public static Sharer? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return JsonSerializer.Deserialize<Sharer>(File.ReadAllText(FilePath), AppJson.Options) is { Token.Length: > 0, By: not null } sharer
                ? sharer
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("Couldn't read the saved gallery sign-in", e);
            return null;
        }
    }

    /// <summary>Removes the saved sharer from the disk; nothing saved is fine.</summary>
    public static void Forget()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't forget the gallery sign-in", e);
        }
    }
}
