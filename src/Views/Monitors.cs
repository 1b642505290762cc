using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FMBrowser.Views;

/// <summary>
/// A rectangle on the desktop in physical pixels, as Win32 gives it: Right and Bottom are just outside it.
/// </summary>
public readonly record struct PxRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>Width in pixels.</summary>
    public int Width => Right - Left;

    /// <summary>Height in pixels.</summary>
    public int Height => Bottom - Top;
}

/// <summary>
/// Monitors and window placement in physical pixels. WPF's own Left and Top are in DIPs relative to one
/// monitor's scale, which goes wrong as soon as two monitors differ, so placement across monitors asks
/// Win32 directly.
/// </summary>
public static class Monitors
{
    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>The monitor under a point, or the nearest one when the point is off every screen.</summary>
    public static nint At(PxPoint point) => MonitorFromPoint(new Point32(point.X, point.Y), MonitorDefaultToNearest);

    /// <summary>The monitor a window is mostly on, or the nearest one.</summary>
    public static nint Of(Window window) => MonitorFromWindow(Handle(window), MonitorDefaultToNearest);

    /// <summary>The part of a monitor that windows may use: the whole screen less the taskbar and app bars.</summary>
    public static PxRect WorkArea(nint monitor) => Info(monitor).Work.ToPx();

    /// <summary>The whole of a monitor, taskbar included. An app bar starts from this.</summary>
    public static PxRect Bounds(nint monitor) => Info(monitor).Monitor.ToPx();

    /// <summary>
    /// How much a monitor enlarges what it shows: 1.5 at 144 DPI. A monitor that cannot be asked counts as 1.0.
    /// </summary>
    public static double ScaleOf(nint monitor) =>
        GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;

    /// <summary>A window's outer rectangle, frame included.</summary>
    public static PxRect BoundsOf(Window window)
    {
        GetWindowRect(Handle(window), out var rect);
        return rect.ToPx();
    }

    /// <summary>Moves a window's top-left corner to a point, keeping its size, its z-order and the focus where they are.</summary>
    public static void MoveTo(Window window, int x, int y) =>
        SetWindowPos(Handle(window), 0, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);

    /// <summary>Moves and sizes a window to a rectangle, keeping its z-order and the focus where they are.</summary>
    internal static void SetBounds(nint window, PxRect rect) =>
        SetWindowPos(window, 0, rect.Left, rect.Top, rect.Width, rect.Height, SwpNoZOrder | SwpNoActivate);

    private static nint Handle(Window window) => new WindowInteropHelper(window).Handle;

    private static MonitorInfo Info(nint monitor)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        GetMonitorInfoW(monitor, ref info);
        return info;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32(int x, int y)
    {
        public int X = x;
        public int Y = y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect32
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly PxRect ToPx() => new(Left, Top, Right, Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect32 Monitor;
        public Rect32 Work;
        public uint Flags;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint MonitorFromPoint(Point32 point, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint window, out Rect32 rect);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("shcore.dll", ExactSpelling = true)]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);
}
