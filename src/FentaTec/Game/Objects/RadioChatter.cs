using FentaTec.Core.Numerics;

namespace FentaTec.Game.Objects;

/// <summary>
/// The ambient radio chatter run once per tick: four fixed radio sounds played at random
/// intervals, held off while a voice message is playing.
/// </summary>
public sealed class RadioChatter {
    /// <summary>
    /// The number of radio sound slots.
    /// </summary>
    public const int SoundSlots = 4;

    /// <summary>
    /// The base gap, in ticks, between chatter plays; a random amount below it is added.
    /// </summary>
    public const int SoundGapTicks = 150;

    /// <summary>
    /// The standing radio flag.
    /// </summary>
    public bool IsOn { get; set; }

    /// <summary>
    /// The ticks until the next chatter play.
    /// </summary>
    public int Countdown { get; set; }

    /// <summary>
    /// One tick of the chatter.
    /// </summary>
    /// <param name="isOn">The radio flag for this tick.</param>
    /// <param name="holdsVoice">Whether a voice message is waiting.</param>
    /// <param name="voicePlaying">Whether the voice is currently playing.</param>
    /// <param name="random">The random source the sound slot and gap are drawn from.</param>
    public RadioStep Step(bool isOn, bool holdsVoice, bool voicePlaying, IgiRandom random) {
        // A null random source throws before any state changes.
        ArgumentNullException.ThrowIfNull(random);

        // The previous flag is kept so the off branch reports a shutdown only on the tick that
        // switches the radio off.
        var wasOn = IsOn;
        IsOn = isOn;

        if (IsOn) {
            // The chatter holds off while the voice is speaking: the countdown freezes for the duration.
            if (holdsVoice && voicePlaying) {
                // The default step plays nothing and drops nothing, and the countdown does not
                // move.
                return default;
            }

            if (Countdown > 0) {
                Countdown--;
                // While counting down, a waiting voice is still reported to the owner.
                return new RadioStep(Play: null, Drop: holdsVoice, Silence: false, Shutdown: false);
            }

            // Draws the slot before the gap, so the order of random draws stays fixed for a given
            // seed.
            var slot = (int)random.NextBounded(SoundSlots);
            // The gap runs from 150 up to, but not including, 300 ticks.
            Countdown = (int)random.NextBounded(SoundGapTicks) + SoundGapTicks;
            return new RadioStep(slot, Drop: holdsVoice, Silence: false, Shutdown: false);
        }

        // A shutdown silences a playing voice; the countdown stands still through it and resumes
        // wherever it stopped when the chatter is switched back on.
        return new RadioStep(
            Play: null,
            Drop: holdsVoice,
            Silence: holdsVoice && voicePlaying,
            Shutdown: wasOn);
    }

    /// <summary>
    /// The radio flag after a tick: off when destroyed, otherwise the expression's value or, with
    /// no expression, the current flag.
    /// </summary>
    public static bool Switched(bool current, bool exploded, bool? expression) =>
        !exploded && (expression ?? current);
}
