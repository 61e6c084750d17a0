using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The per-gun cadence/reload state the firing block holds on the game object rather than on the
/// weapon definition: shared by the player's held weapon and the enemies' guns.
/// </summary>
public sealed class GunState
{
    /// <summary>
    /// Rounds left in the loaded magazine; <c>-2</c> means never loaded, until
    /// <see cref="EnsureLoaded"/> seats the weapon's full clip.
    /// </summary>
    public int RoundsInClip { get; set; } = -2;

    /// <summary>Ticks until the next round may fire.</summary>
    public int CooldownTicks { get; set; }

    /// <summary>Rounds fired since the trigger last released (the burst length).</summary>
    public int RoundsThisBurst { get; set; }

    /// <summary>The reload stage counter.</summary>
    public int ReloadStage { get; set; }

    /// <summary>
    /// The trigger ramp in <c>[0, 1]</c>: it climbs while the trigger is held and resets when it
    /// is released.
    /// </summary>
    public float TriggerRamp { get; set; }

    /// <summary>
    /// The left/right recoil phase. Reset to 60 on each fired round; the positive and negative
    /// lanes decay toward zero without crossing it.
    /// </summary>
    public float RecoilPhase { get; set; }

    /// <summary>
    /// The first sway counter, restarted at -2 on each fired round.
    /// </summary>
    public int FirstSubCounter { get; set; }

    /// <summary>The first counter's frame timer.</summary>
    public int FirstSubCounterDelay { get; set; }

    /// <summary>
    /// The second sway counter, restarted at -9 on each fired round.
    /// </summary>
    public int SecondSubCounter { get; set; }

    /// <summary>The second counter's frame timer.</summary>
    public int SecondSubCounterDelay { get; set; }

    /// <summary>
    /// Lazily replaces the "never loaded" sentinel: the first path that sees a fresh state seats
    /// the weapon's full clip. Called by <see cref="Tick"/>.
    /// </summary>
    public void EnsureLoaded(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        // Only the sentinel is replaced, so an emptied clip of 0 stays empty.
        if (RoundsInClip == -2)
        {
            RoundsInClip = weapon.RoundsPerClip;
        }
    }

    /// <summary>
    /// Commits one fired round: the burst count, the cadence cooldown, the spent round (when
    /// ammunition is consumed and the clip holds any), the recoil phase and both sway counters.
    /// </summary>
    public void OnRoundFired(WeaponType weapon, bool consumesAmmunition)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        int rpm = weapon.RoundsPerMinute;

        RoundsThisBurst++;
        CooldownTicks = GunTiming.TicksPerRound(rpm);
        // An unloaded state (-2) is never decremented.
        if (consumesAmmunition && RoundsInClip > 0)
        {
            RoundsInClip--;
        }

        // The recoil phase is reset to the same value as GunTiming.RecoilPhaseOnFire.
        RecoilPhase = 60f;
        // The sway counters start negative and step up each period; each one stops once it reaches
        // zero.
        FirstSubCounter = GunTiming.FirstSubCounterStart;
        SecondSubCounter = GunTiming.SecondSubCounterStart;
        FirstSubCounterDelay = GunTiming.FirstSubCounterPeriod(rpm);
        SecondSubCounterDelay = GunTiming.SecondSubCounterPeriod(rpm);
    }

    /// <summary>
    /// One frame of the cadence model: the cooldown runs down, the recoil phase and sway counters
    /// advance, and the burst counter resets the instant the trigger stops being held.
    /// </summary>
    public void Tick(WeaponType weapon, bool triggerHeld)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        EnsureLoaded(weapon);

        // Cooldown never goes below zero, which lets Evaluate test it with != 0.
        if (CooldownTicks != 0)
        {
            CooldownTicks--;
        }

        int rateOfFire = weapon.RoundsPerMinute;
        RecoilPhase = GunTiming.AdvanceRecoilPhase(RecoilPhase, rateOfFire);

        // Each running counter waits out its timer, then steps and reseeds the timer.
        if (FirstSubCounter != 0)
        {
            // A zero-period timer steps the counter every tick. This happens when the ticks per
            // round are below the divisor.
            if (FirstSubCounterDelay != 0)
            {
                FirstSubCounterDelay--;
            }
            else
            {
                FirstSubCounter++;
                FirstSubCounterDelay = GunTiming.FirstSubCounterPeriod(rateOfFire);
            }
        }

        if (SecondSubCounter != 0)
        {
            if (SecondSubCounterDelay != 0)
            {
                SecondSubCounterDelay--;
            }
            else
            {
                SecondSubCounter++;
                SecondSubCounterDelay = GunTiming.SecondSubCounterPeriod(rateOfFire);
            }
        }

        TriggerRamp = GunTiming.AdvanceTriggerRamp(TriggerRamp, triggerHeld);

        // The burst count resets after this tick's ramp update, so release clears both on the same
        // frame.
        if (!triggerHeld)
        {
            RoundsThisBurst = 0;
        }
    }
}
