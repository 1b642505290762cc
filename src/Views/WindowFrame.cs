using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using FMBrowser.Services;

namespace FMBrowser.Views;

/// <summary>
/// Keeps a window's frame, the caption bar and border Windows draws, light or dark with the theme, so
/// a dark theme doesn't sit under a white caption.
/// </summary>
public static class WindowFrame
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE: 1 asks Windows for the dark frame, 0 for the light one.</summary>
    private const int UseImmersiveDarkMode = 20;

    /// <summary>
    /// Sets the frame now if the window has its handle, or as soon as it gets one, then again on every
    /// theme change until the window closes.
    /// </summary>
    public static void Follow(Window window)
    {
        void Apply() => Paint(window);
        void Closed(object? sender, EventArgs e)
        {
            ThemeManager.Changed -= Apply;
            window.SourceInitialized -= SourceInitialized;
            window.Closed -= Closed;
        }
        void SourceInitialized(object? sender, EventArgs e) => Paint(window);

        // A window still being built has no handle yet; SourceInitialized comes once it has, before
        // it is first shown, so the frame never flashes the wrong colour.
        window.SourceInitialized += SourceInitialized;
        window.Closed += Closed;
        ThemeManager.Changed += Apply;
        Paint(window);
    }

    /// <summary>Gives the window the frame for the current theme; a window without a handle is left for SourceInitialized.</summary>
    private static void Paint(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var dark = ThemeManager.Current is not { Light: true } ? 1 : 0;
        try
        {
            // The result is not checked: Windows 10 before build 18985 doesn't know attribute 20 and
            // refuses it, and such a window simply keeps the system's frame.
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // No desktop window manager to ask (not Windows): the frame stays as the system draws it.
        }
    }

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
