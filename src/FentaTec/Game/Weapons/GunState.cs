namespace FentaTec.Game.Weapons;

/// <summary>Fire-rate, recoil, animation and reload counters of one gun, counted in 30 frames/s ticks.</summary>
public sealed class GunState
{
    /// <summary>Ticks until the next round may leave; fire resumes at 0.</summary>
    public int CooldownTicks { get; set; }

    /// <summary>Rounds fired this burst, reset when the trigger releases.</summary>
    public int RoundsThisBurst { get; set; }

    /// <summary>Reload progress of the gun.</summary>
    public int ReloadStage { get; set; }

    /// <summary>First cycle counter of the animated first-person arm, counting up to zero.</summary>
    public int FirstSubCounter { get; set; }

    /// <summary>Ticks left before the first counter advances, re-armed one third of a fire-rate
    /// wait away.</summary>
    public int FirstSubCounterDelay { get; set; }
    /// <summary>
    /// Second cycle counter of the animated first-person arm, counting up to zero.
    /// </summary>
    public int SecondSubCounter { get; set; }

    /// <summary>Ticks left before the second counter advances, re-armed one tenth of a fire-rate
    /// wait away.</summary>
    public int SecondSubCounterDelay { get; set; }

    /// <summary>Recoil descent, 60 on each shot and easing back to 0.</summary>
    public float RecoilPhase { get; set; }

    /// <summary>Rounds left in the loaded weapon, <c>-2</c> until the first load from the weapon's clip size.</summary>
    public int RoundsInClip { get; set; } = -2;

    /// <summary>Trigger spool, 0 to 1; see <see cref="GunTiming.TriggerRampPerTick"/>.</summary>
    public float TriggerRamp { get; set; }

    /// <summary>Advance the fire-rate wait, recoil phase, sub-counters and spool, ending the burst
    /// when the trigger lifts.</summary>
    public void Tick(WeaponType weapon, bool triggerHeld)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        EnsureLoaded(weapon);
        // The cooldown floors at zero so Evaluate's zero test becomes true.
        if (CooldownTicks != 0) CooldownTicks--;
        int retailRoundsPerMinute = weapon.RoundsPerMinute;
        RecoilPhase = GunTiming.AdvanceRecoilPhase(RecoilPhase, retailRoundsPerMinute);
        // A counter at zero is idle; OnRoundFired starts it below zero and it climbs back to zero,
        // where it stops.
        if (FirstSubCounter != 0)
        {
            if (FirstSubCounterDelay != 0) FirstSubCounterDelay--;
            else
            {
                FirstSubCounter++;
                FirstSubCounterDelay = GunTiming.FirstSubCounterPeriod(retailRoundsPerMinute);
            }
        }
        if (SecondSubCounter != 0)
        {
            if (SecondSubCounterDelay != 0) SecondSubCounterDelay--;
            else
            {
                SecondSubCounter++;
                SecondSubCounterDelay = GunTiming.SecondSubCounterPeriod(retailRoundsPerMinute);
            }
        }
        TriggerRamp = GunTiming.AdvanceTriggerRamp(TriggerRamp, triggerHeld);
        if (!triggerHeld)
        {
            // Releasing the trigger resets the burst, which also restores minimum spread for the
            // next shots.
            RoundsThisBurst = 0;
        }
    }

    /// <summary>A round left the barrel: restart the fire-rate wait and both animated cycle counters,
    /// owing the next step after a third and a tenth respectively of a fire-rate wait, and spend one
    /// round from the clip when ammunition is consumed.</summary>
    public void OnRoundFired(WeaponType weapon, bool consumesAmmunition)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        int retailRoundsPerMinute = weapon.RoundsPerMinute;
        RoundsThisBurst++;
        CooldownTicks = GunTiming.TicksPerRound(retailRoundsPerMinute);
        // A clip at zero or at the unloaded sentinel is not decremented.
        if (consumesAmmunition && RoundsInClip > 0)
        {
            RoundsInClip--;
        }
        RecoilPhase = GunTiming.RecoilPhaseOnFire;
        FirstSubCounter = GunTiming.FirstSubCounterStart;
        SecondSubCounter = GunTiming.SecondSubCounterStart;
        FirstSubCounterDelay = GunTiming.FirstSubCounterPeriod(retailRoundsPerMinute);
        SecondSubCounterDelay = GunTiming.SecondSubCounterPeriod(retailRoundsPerMinute);
    }

    public void EnsureLoaded(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Only the -2 sentinel triggers a load, so an emptied clip at 0 stays empty.
        if (RoundsInClip == GunTiming.UnloadedClipSentinel)
        {
            RoundsInClip = weapon.RoundsPerClip;
        }
    }
}
