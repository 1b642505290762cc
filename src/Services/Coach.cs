using CommunityToolkit.Mvvm.ComponentModel;

namespace FMBrowser.Services;

/// <summary>
/// The first-run walkthrough: one step at a time, each with a sentence saying what to try. A step
/// is passed by doing it (play a station, add a favorite, …), in order: doing a later step early
/// doesn't count, so the words on screen always match what is asked. It rests at
/// <see cref="CoachStep.Done"/> until <see cref="Start"/>.
/// </summary>
public sealed partial class Coach : ObservableObject
{
    /// <summary>The step shown; <see cref="CoachStep.Done"/> while the walkthrough isn't running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Words))]
    [NotifyPropertyChangedFor(nameof(Counter))]
    public partial CoachStep Step { get; private set; } = CoachStep.Done;

    /// <summary>Raised once when the last step is done or the walkthrough is skipped.</summary>
    public event Action? Finished;

    /// <summary>What to do now, in plain words; empty when there's nothing to do.</summary>
    public string Words => Step switch
    {
        CoachStep.Play => "Pick a station and press Play to start listening.",
        CoachStep.Favorite => "Like it? Press the heart to keep this station in your favorites.",
        CoachStep.Equalizer => "Shape the sound: move a slider in the equalizer, or pick one of its presets.",
        CoachStep.MiniDock => "Make FM Browser small: fold it to the mini player, or dock it to an edge of the screen.",
        CoachStep.Themes => "Open Themes and give FM Browser a new look.",
        _ => "",
    };

    /// <summary>
    /// Which step this is, counting from 1, e.g. 2 for Favorite ("step 2 of 5"). Once done it is the
    /// number of steps, 5.
    /// </summary>
    public int Counter => Math.Min((int)Step + 1, (int)CoachStep.Done);

    /// <summary>Begins again from the first step, whether or not it ran before.</summary>
    public void Start() => Step = CoachStep.Play;

    /// <summary>
    /// Someone did <paramref name="step"/>. It moves the walkthrough on only when it is the step
    /// shown: favoriting a station while asked to play one leaves the walkthrough where it is.
    /// </summary>
    public void Did(CoachStep step)
    {
        if (step != Step || Step == CoachStep.Done) return;
        Step = step + 1;
        if (Step == CoachStep.Done) Finished?.Invoke();
    }

    /// <summary>Ends the walkthrough where it stands, as if it were done.</summary>
    public void Skip()
    {
        if (Step == CoachStep.Done) return;
        // Counter is read by the Finished listener before the step moves, so the log says where it was skipped.
        Finished?.Invoke();
        Step = CoachStep.Done;
    }
}
