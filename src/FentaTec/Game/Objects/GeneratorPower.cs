namespace FentaTec.Game.Objects;

/// <summary>
/// The standing state a power generator keeps across ticks: <see cref="IsOn"/> is the supply
/// flag, and <see cref="BackupTimer"/> is the countdown the backup runs before it switches the
/// supply back on.
/// </summary>
public sealed class GeneratorPower {
    /// <summary>
    /// The simulation's tick rate, in which the backup countdown is measured.
    /// </summary>
    public const double TicksPerSecond = 30.0;

    /// <summary>
    /// The backup timer's idle value.
    /// </summary>
    public const int BackupIdle = -1;

    /// <summary>
    /// The standing supply flag.
    /// </summary>
    public bool IsOn { get; set; }
    /// <summary>
    /// The idle value marks that no countdown is running, so a new one starts only from idle.
    /// </summary>
    public int BackupTimer { get; set; } = BackupIdle;

    /// <summary>
    /// Whether the run sound is currently held as started.
    /// </summary>
    public bool IsRunSoundHeld { get; set; }

    /// <summary>
    /// One tick of the power supply.
    /// </summary>
    /// <param name="exploded">Whether the generator is destroyed; a destroyed generator switches off.</param>
    /// <param name="expression">
    /// The supply expression's value this tick, <c>null</c> when there is none to apply.
    /// </param>
    /// <param name="useBackup">Whether the generator uses backup power.</param>
    /// <param name="backupSeconds">The time, in seconds, the fresh backup countdown runs.</param>
    public void Step(bool exploded, bool? expression, bool useBackup, float backupSeconds) {
        // Destruction overrides the expression, so a destroyed generator turns off even when the
        // expression reads true.
        if (exploded) {
            IsOn = false;
        } else if (expression is { } condition) {
            IsOn = condition;
        }

        // Without backup, the flag stays where the expression put it.
        if (!useBackup) {
            return;
        }

        // A countdown starts only when the supply is off and none is running; for example, 2.5
        // seconds gives 75 ticks.
        if (!IsOn && BackupTimer == BackupIdle) {
            BackupTimer = (int)(backupSeconds * TicksPerSecond);
        }

        // The timer is not reset to idle after it runs out, so a later outage sees zero, skips the
        // countdown and switches back on at once.
        if (BackupTimer > 0) {
            BackupTimer--;
            return;
        }

        // Reached when the countdown has expired, including when backupSeconds is zero or
        // negative.
        IsOn = true;
    }

    /// <summary>
    /// The sounds to start or stop once the tick has settled: the run sound starts when the
    /// generator is on and it is not already held, and stops when the generator is off.
    /// </summary>
    public GeneratorSounds SettleSounds(bool wasOn, bool hasRunSound) {
        // While on, no shutdown sound plays even if the generator was on before.
        if (IsOn) {
            if (IsRunSoundHeld || !hasRunSound) {
                return GeneratorSounds.None;
            }

            IsRunSoundHeld = true;
            return GeneratorSounds.StartRun;
        }

        var sounds = GeneratorSounds.None;
        if (IsRunSoundHeld) {
            IsRunSoundHeld = false;
            sounds |= GeneratorSounds.StopRun;
        }

        // The shutdown sound plays only on the tick that turns the supply from on to off.
        return wasOn ? sounds | GeneratorSounds.Shutdown : sounds;
    }
}
