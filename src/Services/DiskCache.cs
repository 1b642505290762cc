using System.IO;

namespace FMBrowser.Services;

/// <summary>
/// Answers kept on disk by name, so the lists show at once on the next start and the network is
/// asked only when a copy is stale.
/// </summary>
internal static class DiskCache
{
    /// <summary>The saved bytes and whether they are younger than <paramref name="maxAge"/>; null when nothing is saved.</summary>
    public static async Task<(byte[] Bytes, bool Fresh)?> ReadAsync(string name, TimeSpan maxAge)
    {
        var file = Path.Combine(AppPaths.Cache, name);
        if (!File.Exists(file))
            return null;
        var bytes = await File.ReadAllBytesAsync(file);
        return (bytes, DateTime.UtcNow - File.GetLastWriteTimeUtc(file) <= maxAge);
    }

    public static async Task WriteAsync(string name, byte[] bytes)
    {
        Directory.CreateDirectory(AppPaths.Cache);
        await File.WriteAllBytesAsync(Path.Combine(AppPaths.Cache, name), bytes);
    }
}
