using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using FMBrowser.Views;

namespace FMBrowser.Services;

/// <summary>
/// Makes a window a Windows app bar: a strip along one edge of a monitor that the desktop keeps clear, as
/// it does for the taskbar, so maximised windows stop short of it. The window is placed on the strip and
/// kept there while the monitor changes; Remove gives the strip back.
/// </summary>
public sealed class AppBar
{
    private const uint AbmNew = 0;
    private const uint AbmRemove = 1;
    private const uint AbmQueryPos = 2;
    private const uint AbmSetPos = 3;
    private const uint AbmActivate = 6;
    private const uint AbmWindowPosChanged = 9;
    private const int AbnPosChanged = 1;
    private const int WmActivate = 0x0006;
    private const int WmWindowPosChanged = 0x0047;
    private const int WmDisplayChange = 0x007E;
    private const int WmDpiChanged = 0x02E0;

    /// <summary>The message the shell sends this app bar its news with; the name only has to be this program's own.</summary>
    private static readonly uint CallbackMessage = RegisterWindowMessageW("FMBrowser.AppBar");

    private readonly Window _window;
    private readonly DockSide _side;
    private readonly double _thickness;
    private readonly uint _edge;
    private nint _monitor;
    private HwndSource? _source;
    /// <summary>Kept apart from the source, which may already be disposed when Remove runs on Closed.</summary>
    private nint _handle;
    private bool _removed;

    /// <summary>
    /// Docks the window to one edge of a monitor, <paramref name="thickness"/> DIPs deep. A window without a
    /// handle yet is docked as soon as it gets one.
    /// </summary>
    public AppBar(Window window, DockSide side, double thickness, nint monitor)
    {
        _window = window;
        _side = side;
        _thickness = thickness;
        _monitor = monitor;
        // ABE_LEFT, ABE_TOP, ABE_RIGHT, ABE_BOTTOM.
        _edge = side switch
        {
            DockSide.Left => 0u,
            DockSide.Top => 1u,
            DockSide.Right => 2u,
            DockSide.Bottom => 3u,
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, "An app bar needs an edge."),
        };

        if (new WindowInteropHelper(window).Handle != 0) Register();
        else window.SourceInitialized += OnSourceInitialized;
    }

    /// <summary>Gives the strip back to the desktop and stops following the monitor. A second call does nothing.</summary>
    public void Remove()
    {
        if (_removed) return;
        _removed = true;
        _window.SourceInitialized -= OnSourceInitialized;
        if (_source is null) return;     // never registered: the window never got a handle
        var data = Data();
        SHAppBarMessage(AbmRemove, ref data);
        if (!_source.IsDisposed) _source.RemoveHook(Hook);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _window.SourceInitialized -= OnSourceInitialized;
        if (!_removed) Register();
    }

    private void Register()
    {
        _handle = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source.AddHook(Hook);
        var data = Data();
        data.CallbackMessage = CallbackMessage;
        SHAppBarMessage(AbmNew, ref data);
        Position();
    }

    /// <summary>
    /// Asks the shell for the strip and moves the window onto it. The shell may move the proposed edge in
    /// (past the taskbar or another app bar on that edge), so the depth is measured again from where it put
    /// it. Example: an 84 DIP bar on the top of a 1.5-scale monitor whose top edge is free takes rows 0 to 126.
    /// </summary>
    private void Position()
    {
        if (_removed || _handle == 0) return;
        var depth = (int)Math.Round(_thickness * Monitors.ScaleOf(_monitor));
        var screen = Monitors.Bounds(_monitor);
        var data = Data();
        data.Edge = _edge;
        (data.Left, data.Top, data.Right, data.Bottom) = (screen.Left, screen.Top, screen.Right, screen.Bottom);
        SHAppBarMessage(AbmQueryPos, ref data);
        switch (_side)
        {
            case DockSide.Left: data.Right = data.Left + depth; break;
            case DockSide.Right: data.Left = data.Right - depth; break;
            case DockSide.Top: data.Bottom = data.Top + depth; break;
            default: data.Top = data.Bottom - depth; break;
        }
        SHAppBarMessage(AbmSetPos, ref data);
        Monitors.SetBounds(_handle, new PxRect(data.Left, data.Top, data.Right, data.Bottom));
    }

    /// <summary>
    /// The shell's news and the window's own changes. A monitor change is dealt with once the current message
    /// is done, so WPF has applied its own size for a new DPI first and the docking has the last word.
    /// </summary>
    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if ((msg == CallbackMessage && (int)wParam == AbnPosChanged) || msg is WmDpiChanged)
        {
            // Another app bar or the taskbar moved, so this strip may have to give way; or the monitor's
            // scale changed, so the same DIPs now take a different number of pixels.
            _window.Dispatcher.InvokeAsync(Position);
        }
        else if (msg is WmDisplayChange)
        {
            // Monitors may have been added, removed or rearranged, so the handle is asked for again from
            // where the window now is.
            _window.Dispatcher.InvokeAsync(() =>
            {
                _monitor = Monitors.Of(_window);
                Position();
            });
        }
        else if (msg is WmActivate or WmWindowPosChanged)
        {
            // The shell asks to be told of both, to keep app bars above the windows beside them.
            var data = Data();
            SHAppBarMessage(msg is WmActivate ? AbmActivate : AbmWindowPosChanged, ref data);
        }
        return 0;
    }

    private AppBarData Data() =>
        new() { Size = Marshal.SizeOf<AppBarData>(), Window = _handle };

    /// <summary>APPBARDATA, with its RECT written out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public int Size;
        public nint Window;
        public uint CallbackMessage;
        public uint Edge;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public nint LParam;
    }

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern nuint SHAppBarMessage(uint message, ref AppBarData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint RegisterWindowMessageW(string name);
}
