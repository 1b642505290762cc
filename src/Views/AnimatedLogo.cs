using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FMBrowser.Views;

/// Spins the logo through its frames: one full turn on request, and
/// continuously while the pointer is over it, finishing the current turn
/// once the pointer leaves.
public sealed class AnimatedLogo : Image {
    /// <summary>
    /// Each frame is 50 ms, so a full 48-frame turn lasts 2.4 s.
    /// </summary>
    private const int FrameCount = 48;
    private static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(50);
    private static BitmapImage[]? _frames;

    /// <summary>
    /// Loaded on first use and shared by every logo instance.
    /// </summary>
    private static BitmapImage[] Frames =>
        _frames ??= Enumerable.Range(1, FrameCount).Select(Load).ToArray();

    private static BitmapImage Load(int n) {
        var bmp = new BitmapImage(
            new Uri($"pack://application:,,,/Assets/LogoFrames/frame-{n:00}.png"));
        // Frozen so one bitmap can be shared by all instances.
        bmp.Freeze();
        return bmp;
    }

    private readonly DispatcherTimer _timer = new() { Interval = FrameTime };
    private int _frame;
    private int _framesLeft;                                    // frames to play before stopping

    public AnimatedLogo() {
        Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        Source = Frames[0];
        _timer.Tick += (_, _) => Step();
        MouseEnter += (_, _) => Run(int.MaxValue);              // spin until the pointer leaves
        // Caps the remaining steps so the spin ends on frame 0. At frame 30, 18 more steps reach
        // 0. Min keeps a shorter one-turn count.
        MouseLeave += (_, _) => _framesLeft = Math.Min(_framesLeft, FrameCount - _frame);
        Unloaded += (_, _) => _timer.Stop();
    }

    /// Plays one full turn, unless the logo is already turning.
    public void PlayOnce() {
        // From rest at frame 0, 48 steps end back on frame 0.
        if (!_timer.IsEnabled) Run(FrameCount);             // one full turn
    }

    private void Run(int frames) {
        _framesLeft = frames;
        if (!_timer.IsEnabled) _timer.Start();
    }

    private void Step() {
        _frame = (_frame + 1) % FrameCount;
        Source = Frames[_frame];
        if (--_framesLeft > 0) return;
        _timer.Stop();                                          // rest at the static frame
        _frame = 0;
        Source = Frames[0];
    }
}
