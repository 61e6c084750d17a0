using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using System;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>One stimulus, already resolved against the guard's position and role.</summary>
public struct GuardStimulus
{
    /// <summary>
    /// The kind is the only field without a default meaning; every consumer branches on it before
    /// reading Position, Range or From.
    /// </summary>
    public GuardStimulusKind Kind { get; set; }

    /// <summary>Where the hearable thing is, in metres — the origin of the 0x057fc0
    /// offset for footsteps and the per-pair distance the 0x1200-unit summary sum
    /// accumulates.</summary>
    public Vector3d Position { get; set; }

    /// <summary>The emitter, so a shot reads as the right nationality's — 0x06237a.</summary>
    public int Source { get; set; }

    /// <summary>The queue's per-event sense range, in the original's units (1024 to a
    /// metre). <c>0x201000</c> is not a sum sign but "hear regardless of distance" at
    /// 0x0d03fd34, the same constant 0x05cb0e compares the nearest-visible slot to.</summary>
    public double Range { get; set; }

    /// <summary>The matching gate's event. Reaction consumers that always accept use
    /// <see langword="null"/> with <see cref="Range"/> zero.</summary>
    public AiEvent? Event { get; set; }

    /// <summary>Whether the emitter belongs to this guard's nationality — the plain
    /// imitation path, which re-plans only for a stranger. A teammate reacts to every
    /// shot (0x5b06d4), so the total setting is held here and the caller merges it.</summary>
    public bool SameSide { get; set; }

    /// <summary>When <see cref="Position"/> is an impact, where the round came from.
    /// 0x05ee70's attack plan steps down 0x1000 units from this line, toward the
    /// emitter; the sight reaction orients from <see cref="Position"/> instead.</summary>
    public Vector3d? From { get; set; }
}

/// <summary>What the per-tick detector returns for one candidate — 0x0616b0's flags.</summary>
public readonly record struct GuardSighting(
    AiDetectionCandidate Candidate,
    bool Visible,
    bool InCone,
    bool RayRan,
    AiEyeSnapshot Eye,
    int Tick);

/// <summary>The per-tick step a posture shapes. 0x5af940 and 0x5afa00 multiply the
/// foot step: their branches replace the platform-gauge factor when falling or
/// climbing, and the production additionally folds in the locomotion offsets.</summary>
public struct GuardStep
{
    /// <summary>The orientation the driver applies — multiplied against the mood
    /// scale, so a posture that owns the facing multiplies from <see cref="AiDiscreteAngle.Step"/>.</summary>
    public double Turn { get; set; }

    /// <summary>The horizontal move, metres.</summary>
    public Vector3d Move { get; set; }

    /// <summary>The animation's floor pace, ×10 — <c>o[0x7c]</c>, which 0x5af940
    /// touches only for postures with their own floors (0x5b03ba). The episode
    /// starter cuts its prefix costs against it (0x5938cf); production neither
    /// reads nor recomputes under it.</summary>
    public double RootMotion { get; init; }

    /// <summary>The block's sideways drift, ×10 — <c>o[0x7d]</c>, subtracted along the
    /// affinity angle the driver costs the lateral with (0x5938d9).</summary>
    public double RootLateral { get; init; }
}
