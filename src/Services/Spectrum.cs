namespace FMBrowser.Services;

/// <summary>How loud each equalizer band is in one block of sound.</summary>
internal static class Spectrum
{
    /// <summary>What silence reads: -120 dB, the floor every quieter band is held at.</summary>
    public const double Silence = -120;

    /// <summary>
    /// The level of each band in dB full scale, where a full-scale sine (peaks at ±1) reads 0 dB. Each band spans
    /// from the geometric midpoint with the band below to the one with the band above; the first and last bands
    /// reach as far out as their neighbour on the inside. At 1 kHz between 500 Hz and 2 kHz that is about 707 Hz
    /// to 1.41 kHz. Anything at or below -120 dB, silence included, reads -120.
    /// </summary>
    /// <param name="samples">Mono samples, -1..1. Only the largest power of two that fits is read.</param>
    /// <param name="sampleRate">Samples a second, e.g. 48000.</param>
    /// <param name="bandCentresHz">The bands' centre frequencies, rising.</param>
    public static double[] BandLevels(float[] samples, int sampleRate, IReadOnlyList<float> bandCentresHz)
    {
        var levels = new double[bandCentresHz.Count];
        Array.Fill(levels, Silence);
        // The FFT takes a power of two: 8192 samples are read whole, 6000 are read as their first 4096.
        var n = samples.Length < 2 ? 0 : 1 << (int)Math.Log2(samples.Length);
        if (n == 0) return levels;

        // A Hann window, so a tone's energy stays near its own bins instead of leaking into every band.
        var re = new double[n];
        var im = new double[n];
        double windowPower = 0;
        for (var i = 0; i < n; i++)
        {
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
            re[i] = samples[i] * w;
            windowPower += w * w;
        }
        Transform(re, im);

        var c = bandCentresHz;
        var binHz = (double)sampleRate / n;
        for (var b = 0; b < c.Count; b++)
        {
            double lo = b > 0 ? Math.Sqrt(c[b - 1] * c[b]) : c[b] / Math.Sqrt(c.Count > 1 ? c[1] / c[0] : 2);
            double hi = b < c.Count - 1 ? Math.Sqrt(c[b] * c[b + 1]) : c[b] * Math.Sqrt(c.Count > 1 ? c[b] / c[b - 1] : 2);
            var first = Math.Max(1, (int)Math.Ceiling(lo / binHz));
            var last = Math.Min(n / 2 - 1, (int)Math.Ceiling(hi / binHz) - 1);
            // A short block can have bins too wide for a narrow band; then the bin nearest its centre stands for it.
            if (last < first) first = last = Math.Clamp((int)Math.Round(c[b] / binHz), 1, n / 2 - 1);

            double energy = 0;
            for (var k = first; k <= last; k++) energy += re[k] * re[k] + im[k] * im[k];
            // Scaled so a sine of amplitude A gives A²: its positive-frequency bins hold n·A²·Σw²/4 between them.
            // So 0 dB is full scale and a sine at 0.1 reads -20 dB.
            var power = 4 * energy / (n * windowPower);
            levels[b] = Math.Max(Silence, 10 * Math.Log10(power));
        }
        return levels;
    }

    /// <summary>An in-place radix-2 FFT; the length must be a power of two.</summary>
    private static void Transform(double[] re, double[] im)
    {
        var n = re.Length;
        // Bit-reversed order first, so each pass below combines neighbouring halves.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j |= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var size = 2; size <= n; size <<= 1)
        {
            var step = -2 * Math.PI / size;
            for (var start = 0; start < n; start += size)
            {
                for (var k = 0; k < size / 2; k++)
                {
                    var (wr, wi) = (Math.Cos(step * k), Math.Sin(step * k));
                    int a = start + k, b = a + size / 2;
                    var tr = re[b] * wr - im[b] * wi;
                    var ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}

/// <summary>
/// Turns band levels into what the tubes draw: bars that jump up at once and sink slowly, and peak marks that hold
/// for a moment and then drop, all as fractions of the tube's height (0..1) for LevelMeter.
/// </summary>
internal sealed class BandMeter(int bands)
{
    /// <summary>
    /// Samples per analysis: 8192 at 48 kHz is about 171 ms, which fits ProcessLoopback's ring and gives bins
    /// under 6 Hz wide, fine enough for the 31 Hz band.
    /// </summary>
    public const int FftSize = 8192;

    /// <summary>The level at the bottom of the tube; 0 dB fills it. So -30 dB is half way.</summary>
    private const double FloorDb = -60;
    /// <summary>How far a bar may sink in a second: a full bar empties in about two thirds of a second.</summary>
    private const double FallPerSecond = 1.5;
    /// <summary>How long a peak mark stays put before it starts to drop.</summary>
    private const double HoldSeconds = 1;
    /// <summary>How far a peak mark drops in a second once its hold is over.</summary>
    private const double PeakFallPerSecond = 0.5;

    private readonly double[] _bars = new double[bands];
    private readonly double[] _peaks = new double[bands];
    /// <summary>How long each peak mark has been held since it was last pushed up.</summary>
    private readonly double[] _held = new double[bands];

    /// <summary>Each band's bar, 0..1.</summary>
    public IReadOnlyList<double> Bars => _bars;

    /// <summary>Each band's peak mark, 0..1, never below its bar.</summary>
    public IReadOnlyList<double> Peaks => _peaks;

    /// <summary>One frame: the bands' levels in dB and the seconds since the last frame.</summary>
    public void Update(double[] levelsDb, double seconds)
    {
        for (var i = 0; i < _bars.Length && i < levelsDb.Length; i++)
        {
            var target = Math.Clamp((levelsDb[i] - FloorDb) / -FloorDb, 0, 1);
            // Up at once, down at a limited rate: a bar at 0.9 with silence after it reads 0.85 a frame of 33 ms later.
            _bars[i] = Math.Max(target, _bars[i] - FallPerSecond * seconds);
            if (_bars[i] >= _peaks[i])
            {
                _peaks[i] = _bars[i];
                _held[i] = 0;
            }
            else if ((_held[i] += seconds) > HoldSeconds)
            {
                _peaks[i] = Math.Max(_bars[i], _peaks[i] - PeakFallPerSecond * seconds);
            }
        }
    }
}
