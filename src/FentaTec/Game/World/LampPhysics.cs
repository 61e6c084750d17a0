using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// The lamps' shared dynamics: cooling, warming and strikes, and a broken lamp's flicker.
/// </summary>
internal static class LampPhysics
{
    /// <summary>
    /// How long a strike flash lasts.
    /// </summary>
    private const float FlashSeconds = 0.045f;

    /// <summary>
    /// How long after the preheat the dip following the flash ends, before the next action.
    /// </summary>
    private const float DipEndSeconds = 0.085f;

    /// <summary>
    /// Free cooling at <paramref name="seconds"/> after the switch is thrown: two normalized
    /// exponentials. The first collapses quickly; the second is the slow tail.
    /// </summary>
    internal static float Cooling(float seconds) => 0.82f * MathF.Exp(-seconds / 0.035f) + 0.18f * MathF.Exp(-seconds / 0.16f);

    /// <summary>
    /// The rise for a lamp being switched on. A striking lamp runs its strike action — the
    /// igniting one for a discharge lamp; any other follows a plain warm-up curve and takes its
    /// type's sound once, at the moment of switching, when it was dark.
    /// </summary>
    internal static float Warming(ref Lamp lamp, int index, List<LampEvent> events)
    {
        // Elapsed is time since BeginWarming, and the strike actions compare it with AttemptStart
        // and ArcAt.
        float t = lamp.Elapsed;
        if (lamp.Strikes)
        {
            return lamp.Character == LampCharacter.Discharge
                ? Igniting(ref lamp, index, events, t)
                : Striking(ref lamp, index, events, t);
        }

        if (!lamp.Fired)
        {
            lamp.Fired = true;
            // The sound plays only when the lamp rises from below 0.15, not when it is re-lit
            // while still glowing.
            if (lamp.From < 0.15f)
                LampSwitchboard.Raise(events, index, lamp.Character == LampCharacter.Filament ? LampSound.Filament : LampSound.Switch);
        }

        // A discharge lamp rises on a 0.3 s time constant, others on 0.19 s. At t = 0.19 a
        // filament is at about 0.63.
        return Math.Clamp(1f - MathF.Exp(-t / (lamp.Character == LampCharacter.Discharge ? 0.3f : 0.19f)), 0f, 1f);
    }

    /// <summary>
    /// The strike action: preheat glow, flash with the starter's sound, dip, further attempts,
    /// then the arc and the ramp to unity.
    /// </summary>
    internal static float Striking(ref Lamp lamp, int index, List<LampEvent> events, float t)
    {
        if (!lamp.Arc)
        {
            float since = t - lamp.AttemptStart;
            if (since < lamp.Preheat)
                return lamp.Glow * (since / MathF.Max(lamp.Preheat, 0.0001f));
            if (since < lamp.Preheat + FlashSeconds)
            {
                // The starter's sound, fired once per flash rather than every frame it lasts.
                if (!lamp.Fired)
                {
                    lamp.Fired = true;
                    LampSwitchboard.Raise(events, index, LampSound.Starter);
                }

                return lamp.Peak;
            }

            if (since < lamp.Preheat + DipEndSeconds)
                return 0.06f;

            if (lamp.Attempts > 0)
            {
                // A failed attempt: the next one's figures are re-rolled.
                lamp.Attempts--;
                lamp.AttemptStart = t;
                // Clearing Fired lets the starter sound play again on the next flash.
                lamp.Fired = false;
                LampPhysics.RollStrike(ref lamp);
                return 0f;
            }

            lamp.Arc = true;
            // ArcAt is the scheduled end of the dip, not the current frame, so the ramp starts
            // from its true moment.
            lamp.ArcAt = lamp.AttemptStart + lamp.Preheat + DipEndSeconds;
            LampSwitchboard.Raise(events, index, LampSound.Arc);
        }

        float e = t - lamp.ArcAt;
        if (!lamp.Cold)
            return Math.Clamp(1f - MathF.Exp(-e / 0.19f), 0f, 1f);

        // A cold tube jumps to ColdStart, then closes the gap on Ramp. With 0.5 and 1 s, it is at
        // about 0.82 after 1 s.
        return Math.Clamp(lamp.ColdStart + (1f - lamp.ColdStart) * (1f - MathF.Exp(-e / lamp.Ramp)), 0f, 1f);
    }

    /// <summary>
    /// The igniting strike: half a second of glow with the ignitor's pulses on each try, a drawn
    /// wait before a further try, then the arc and the ramp.
    /// </summary>
    internal static float Igniting(ref Lamp lamp, int index, List<LampEvent> events, float t)
    {
        if (!lamp.Arc)
        {
            float since = t - lamp.AttemptStart;
            if (since < 0.5f)
            {
                // The ignitor's sound, once per try.
                if (!lamp.Fired)
                {
                    lamp.Fired = true;
                    LampSwitchboard.Raise(events, index, LampSound.Ignitor);
                }

                // Each 23 ms slot is one of four; the first slot of each four reads 0.035, the
                // other three 0.008.
                return ((int)(since / 0.023f) & 3) != 0 ? 0.008f : 0.035f;
            }

            if (lamp.Attempts > 0)
            {
                // The next try, after the drawn wait, with a fresh draw for the one after.
                if (since < 0.5f + lamp.Preheat)
                    return 0f;
                lamp.Attempts--;
                lamp.AttemptStart = t;
                lamp.Fired = false;
                lamp.Preheat = 0.5f + XorShift32.NextUnit(ref lamp.Rng);
                return 0f;
            }

            lamp.Arc = true;
            lamp.ArcAt = lamp.AttemptStart + 0.5f;
            LampSwitchboard.Raise(events, index, LampSound.Arc);
        }

        float e = t - lamp.ArcAt;
        // The ramp starts at 0.06, which WarmingTint also uses as the start of its fade.
        return Math.Clamp(0.06f + 0.94f * (1f - MathF.Exp(-e / lamp.Ramp)), 0f, 1f);
    }

    /// <summary>
    /// The tint while warming: an orange glow on a striking tube while it is still dark, a cool
    /// glow on a discharge lamp before its arc, and after the arc a mercury blue or a sodium pink
    /// that fades to white along the ramp.
    /// </summary>
    internal static Vector3f WarmingTint(ref Lamp lamp)
    {
        switch (lamp.Character)
        {
            // The orange shows only while the level is below 0.15, so it goes once the tube
            // flashes.
            case LampCharacter.Tube when lamp.Strikes && !lamp.Arc && lamp.Level < 0.15f:
                return new(1f, 0.62f, 0.36f);
            case LampCharacter.Discharge when lamp.Strikes && !lamp.Arc:
                return new(0.78f, 0.86f, 1f);
            case LampCharacter.Discharge when lamp.Strikes:
                float mix = Math.Clamp((lamp.Level - 0.06f) / 0.94f, 0f, 1f);
                Vector3f level = lamp.Sodium ? new(1f, 0.42f, 0.55f) : new(0.7f, 0.88f, 1f);
                // mix runs from 0 at 0.06 to 1 at full level, so the tint reaches white exactly at
                // unity.
                return level + (Vector3f.One - level) * mix;
        }

        return Vector3f.One;
    }

    /// <summary>Records the cooling phase: <see cref="Lamp.Level"/> at its start, timed from 0.</summary>
    internal static void BeginCooling(ref Lamp lamp)
    {
        lamp.Transition = LampTransition.Cooling;
        lamp.Elapsed = 0f;
        lamp.From = lamp.Level;
    }

    /// <summary>The rise's record: the phase opening and its draws, rolled by the lamp's
    /// character.</summary>
    internal static void BeginWarming(ref Lamp lamp, bool cold)
    {
        lamp.Transition = LampTransition.Warming;
        lamp.Elapsed = 0f;
        lamp.From = lamp.Level;
        lamp.Cold = cold;
        lamp.Arc = false;
        lamp.Fired = false;
        lamp.AttemptStart = 0f;

        // Only a lamp that is still dark strikes.
        bool fromOff = lamp.From < 0.15f;
        switch (lamp.Character)
        {
            case LampCharacter.Tube:
                // A cold tube always strikes, a warm one six times in ten.
                lamp.Strikes = fromOff && (cold || XorShift32.NextUnit(ref lamp.Rng) < 0.6f);

                // Further attempts: on a cold tube the cold count, on a warm one a single
                // further try on an eighth of starts.
                lamp.Attempts = !lamp.Strikes
                    ? 0
                    : cold
                        ? ColdStrikeAttempts(ref lamp.Rng)
                        : XorShift32.NextUnit(ref lamp.Rng) < 0.125f ? 1 : 0;

                // The cold ramp's pace and where it starts.
                lamp.Ramp = 1f + XorShift32.NextUnit(ref lamp.Rng) * 1f;
                // Ramp and ColdStart are drawn even for a tube that does not strike, so the stream
                // advances the same way.
                lamp.ColdStart = 0.45f + XorShift32.NextUnit(ref lamp.Rng) * 0.25f;
                // Must come after Attempts is set, because the flash peak depends on whether
                // attempts remain.
                LampPhysics.RollStrike(ref lamp);
                break;
            case LampCharacter.Filament:
            {
                // No strike action — the curve alone.
                lamp.Strikes = false;
                lamp.Attempts = 0;
                break;
            }
            case LampCharacter.Discharge:
            {
                // The igniting characters: up to two more tries on the cold side (none warm),
                // then the arc and the ramp.
                float roll = XorShift32.NextUnit(ref lamp.Rng);
                lamp.Strikes = fromOff;
                // Roll below 0.55 gives 0, below 0.85 gives 1, else 2; a warm start never retries.
                lamp.Attempts = cold ? roll < 0.55f ? 0 : roll < 0.85f ? 1 : 2 : 0;

                // The wait drawn for the next try.
                lamp.Preheat = 0.5f + XorShift32.NextUnit(ref lamp.Rng);
                lamp.Ramp = cold ? 1.4f + XorShift32.NextUnit(ref lamp.Rng) * 1.6f : 0.3f;
                break;
            }
            default:
            {
                // No strike, no glow, no action.
                lamp.Strikes = false;
                lamp.Attempts = 0;
                break;
            }
        }
    }

    /// <summary>Rolls one flash attempt's figures: preheat, flash peak, and the glow before it.</summary>
    /// <remarks>
    /// Preheats: warm ignitions are quick (0.05–0.13 s), cold ones slow (0.35–1.15 s). Flash
    /// peaks: full on the last attempt (0.95), 0.3–0.9 while further attempts remain. Glow:
    /// 0.12 warm, 0.05–0.09 cold.
    /// </remarks>
    internal static void RollStrike(ref Lamp lamp)
    {
        lamp.Preheat = lamp.Cold
            ? 0.35f + XorShift32.NextUnit(ref lamp.Rng) * 0.8f
            : 0.05f + XorShift32.NextUnit(ref lamp.Rng) * 0.08f;
        // Only the last attempt reaches 0.95, so the flashes before it look weaker.
        lamp.Peak = lamp.Attempts > 0 ? 0.3f + XorShift32.NextUnit(ref lamp.Rng) * 0.6f : 0.95f;
        lamp.Glow = lamp.Cold ? 0.05f + XorShift32.NextUnit(ref lamp.Rng) * 0.04f : 0.12f;
    }

    /// <summary>
    /// One cold strike's count of further attempts: none in most, one or two in some, three or
    /// four in the remaining tail.
    /// </summary>
    internal static int ColdStrikeAttempts(ref uint rng)
    {
        float roll = XorShift32.NextUnit(ref rng);
        // The tail yields 3 or 4, since the second draw times 2 truncates to 0 or 1.
        return roll < 0.42f ? 0 : roll < 0.72f ? 1 : roll < 0.88f ? 2 : 3 + (int)(XorShift32.NextUnit(ref rng) * 2f);
    }

    /// <summary>
    /// One broken step: runs the phase's own oscillation and, when its timer has run out,
    /// enters a successor drawn at random. Returns true when the step entered a strike phase.
    /// </summary>
    internal static bool StepBroken(ref Lamp lamp, float step)
    {
        lamp.BrokenElapsed += step;
        lamp.BrokenLeft -= step;
        bool ignite = false;
        if (lamp.BrokenLeft <= 0)
        {
            float roll = XorShift32.NextUnit(ref lamp.Rng);
            LampBrokenPhase next = lamp.Broken switch
            {
                LampBrokenPhase.Run => roll < 0.5f ? LampBrokenPhase.Strike : roll < 0.8f ? LampBrokenPhase.Dark : LampBrokenPhase.Glow,
                LampBrokenPhase.Dark => roll < 0.75f ? LampBrokenPhase.Strike : LampBrokenPhase.Glow,
                LampBrokenPhase.Strike => roll < 0.55f ? LampBrokenPhase.Run : roll < 0.8f ? LampBrokenPhase.Dark : LampBrokenPhase.Glow,
                _ => roll < 0.6f ? LampBrokenPhase.Strike : LampBrokenPhase.Dark,
            };
            LampPhysics.EnterBroken(ref lamp, next);
            // The result reports only the phase entered this step, not a strike already running.
            ignite = lamp.Broken == LampBrokenPhase.Strike;
        }

        float t = lamp.BrokenElapsed;
        lamp.Level = lamp.Broken switch
        {
            LampBrokenPhase.Strike => ((int)(t * lamp.BrokenRate) & 1) == 0 ? lamp.BrokenPeak : 0.04f,
            LampBrokenPhase.Run => lamp.BrokenPeak * (1f - 0.07f * (0.5f + 0.5f * MathF.Sin(t * lamp.BrokenRate))),
            LampBrokenPhase.Glow => 0.06f + 0.05f * (0.5f + 0.5f * MathF.Sin(t * lamp.BrokenRate)),
            _ => 0f,
        };

        return ignite;
    }

    /// <summary>
    /// Enters a broken phase and rolls its figures: a fast flashing strike, a running flicker
    /// around a near-full level, a faint glow, or — for <see cref="LampBrokenPhase.Dark"/> — a
    /// dead gap with only a duration.
    /// </summary>
    internal static void EnterBroken(ref Lamp lamp, LampBrokenPhase phase)
    {
        lamp.Broken = phase;
        lamp.BrokenElapsed = 0f;
        switch (phase)
        {
            case LampBrokenPhase.Strike:
                lamp.BrokenRate = 12f + XorShift32.NextUnit(ref lamp.Rng) * 23f;
                lamp.BrokenPeak = 0.75f + XorShift32.NextUnit(ref lamp.Rng) * 0.25f;
                lamp.BrokenLeft = 0.08f + XorShift32.NextUnit(ref lamp.Rng) * 0.42f;
                break;
            case LampBrokenPhase.Run:
                lamp.BrokenRate = 5f + XorShift32.NextUnit(ref lamp.Rng) * 9f;
                lamp.BrokenPeak = 0.8f + XorShift32.NextUnit(ref lamp.Rng) * 0.2f;
                lamp.BrokenLeft = 0.4f + XorShift32.NextUnit(ref lamp.Rng) * 3.6f;
                break;
            case LampBrokenPhase.Glow:
                lamp.BrokenRate = 3f + XorShift32.NextUnit(ref lamp.Rng) * 6f;
                lamp.BrokenLeft = 0.12f + XorShift32.NextUnit(ref lamp.Rng) * 0.78f;
                break;
            default:
                // Dark keeps the old rate and peak, and the level is 0 whatever they are.
                lamp.BrokenLeft = 0.04f + XorShift32.NextUnit(ref lamp.Rng) * 0.76f;
                break;
        }
    }
}
