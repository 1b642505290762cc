using System.Windows;

namespace FMBrowser;

/// <summary>The program: its resources, and what the command line asks of it.</summary>
public partial class App : Application
{
    /// <summary>
    /// A gallery to use instead of the live one, from "--gallery=ADDRESS"; ThemeGallery uses it only
    /// when it is loopback.
    /// </summary>
    public static string? ThemeGalleryService { get; private set; }

    /// <summary>"--tutorial" shows the walkthrough again, however far it went before.</summary>
    public static bool Tutorial { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        foreach (var arg in e.Args)
        {
            if (arg.StartsWith("--gallery=", StringComparison.OrdinalIgnoreCase))
                ThemeGalleryService = arg["--gallery=".Length..];
            else if (arg.Equals("--tutorial", StringComparison.OrdinalIgnoreCase))
                Tutorial = true;
        }
    }
}
