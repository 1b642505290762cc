using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>The equalizer's presets and the level meters behind its tubes.</summary>
public sealed class EqualizerTests
{
    /// <summary>The player's ten band centres, as VLC lays them out.</summary>
    private static readonly float[] Centres = [31.25f, 62.5f, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    [Fact]
    public void PresetsAreFoundByNameAndTheFirstIsFlat()
    {
        Assert.Equal("Flat", EqPresets.All[0].Name);
        Assert.All(EqPresets.All[0].Bands, g => Assert.Equal(0f, g));
        Assert.Equal(0f, EqPresets.All[0].Preamp);

        // The name the settings file or the combo hands over, in any case.
        Assert.Same(EqPresets.All[1], EqPresets.Find(EqPresets.All[1].Name.ToUpperInvariant()));
        // "Custom" is the combo's entry for hand-set bands, not a preset.
        Assert.Null(EqPresets.Find("Custom"));
        // Every quick choice is a preset that exists, and every preset sets all ten bands within the player's range.
        Assert.All(AudioFx.QuickPresets, name => Assert.NotNull(EqPresets.Find(name)));
        Assert.All(EqPresets.All, p => Assert.Equal(Centres.Length, p.Bands.Length));
        Assert.All(EqPresets.All.SelectMany(p => p.Bands), g => Assert.InRange(g, RadioPlayer.MinGain, RadioPlayer.MaxGain));
    }

    [Theory]
    [InlineData(1000, 8192, 5)]
    [InlineData(31.25, 8192, 0)]
    [InlineData(16000, 6000, 9)]   // not a power of two: the first 4096 samples are read
    public void ASineIsLoudestInItsOwnBandAtItsLevel(double hz, int length, int band)
    {
        // A sine at half of full scale is -6 dB.
        var samples = new float[length];
        for (var i = 0; i < length; i++) samples[i] = (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 48000));

        var levels = Spectrum.BandLevels(samples, 48000, Centres);

        Assert.Equal(band, Array.IndexOf(levels, levels.Max()));
        Assert.InRange(levels[band], -7, -5);
    }

    [Fact]
    public void SilenceReadsTheFloor()
    {
        Assert.All(Spectrum.BandLevels(new float[BandMeter.FftSize], 48000, Centres), l => Assert.True(l <= -120));
    }

    [Fact]
    public void BarsRiseAtOnceFallSlowlyAndPeaksHoldThenDrop()
    {
        var meter = new BandMeter(1);
        meter.Update([0], 0.033);
        Assert.Equal(1, meter.Bars[0]);
        Assert.Equal(1, meter.Peaks[0]);

        // A tenth of a second of silence: the bar has only sunk a little, the peak holds.
        meter.Update([-120], 0.1);
        Assert.InRange(meter.Bars[0], 0.8, 0.9);
        Assert.Equal(1, meter.Peaks[0]);

        // Still within the hold, the bar is down; past it, the peak drops too, but never below the bar.
        meter.Update([-120], 0.8);
        Assert.Equal(0, meter.Bars[0]);
        Assert.Equal(1, meter.Peaks[0]);
        meter.Update([-30], 0.2);
        Assert.Equal(0.5, meter.Bars[0], 6);
        Assert.InRange(meter.Peaks[0], 0.85, 0.95);
    }
}
