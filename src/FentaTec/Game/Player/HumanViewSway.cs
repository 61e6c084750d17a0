using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The head's turn in the lowered-weapon stances: eased a step per tick toward its
/// target, so the drop to the hip is a swing rather than a snap.
/// </summary>
/// <remarks>
/// The per-tick angles are 3.3333333° of pitch and 1.9047619° of yaw. Both axes move at
/// once and reach the lowered pose in <see cref="TicksToTravel"/> ticks.
/// </remarks>
public sealed class HumanViewSway
{
    /// <summary>
    /// Where the head settles with the weapon in the lowered stance: -0.61086524 rad, -35 degrees.
    /// </summary>
    public const float LoweredPitch = -0.61086524f;

    /// <summary>
    /// Where the head turns to with a lowered weapon: -20 degrees.
    /// </summary>
    public const float LoweredYaw = -0.34906587f;

    /// <summary>
    /// The head's turn toward its pitch target: 0.058177643 rad (3.3333333 degrees) per tick,
    /// which reaches its target in eleven ticks.
    /// </summary>
    public const float PitchRate = 0.058177643f;

    /// <summary>
    /// The head's turn toward its yaw target: 0.033244368 rad (1.9047619 degrees) per tick and
    /// the same eleven ticks. The two axes arrive together.
    /// </summary>
    public const float YawRate = 0.033244368f;

    /// <summary>The ticks either axis takes to travel to the lowered pose.</summary>
    public const int TicksToTravel = 11;

    /// <summary>The head's pitch so far.</summary>
    public float Pitch { get; private set; }

    /// <summary>
    /// The head's yaw so far.
    /// </summary>
    public float Yaw { get; private set; }

    /// <summary>Where the pitch eases to.</summary>
    public float TargetPitch { get; private set; }

    /// <summary>Where the yaw eases to.</summary>
    public float TargetYaw { get; private set; }

    /// <summary>How far the pitch moves per tick.</summary>
    public float PitchStep { get; private set; }

    /// <summary>How far the yaw moves per tick.</summary>
    public float YawStep { get; private set; }

    /// <summary>Whether the head has reached both its targets.</summary>
    public bool Settled => Pitch == TargetPitch && Yaw == TargetYaw;

    /// <summary>Sets both targets and the step sizes that reach them.</summary>
    public void MoveTo(float targetPitch, float targetYaw, float pitchStep, float yawStep)
    {
        TargetPitch = targetPitch;
        TargetYaw = targetYaw;

        PitchStep = pitchStep;
        YawStep = yawStep;
    }

    /// <summary>Puts the head where it is, with no easing.</summary>
    public void SnapTo(float pitch, float yaw)
    {
        Pitch = pitch;
        Yaw = yaw;
        TargetPitch = pitch;
        TargetYaw = yaw;
    }

    /// <summary>Begins the eased turn to the lowered stance.</summary>
    public void Lower()
    {
        MoveTo(LoweredPitch, LoweredYaw, PitchRate, YawRate);
    }

    /// <summary>Begins the eased turn back to level.</summary>
    public void Raise()
    {
        MoveTo(0.0f, 0.0f, PitchRate, YawRate);
    }

    /// <summary>Advances both axes toward their targets by their own per-tick steps.</summary>
    public void Advance()
    {
        // Returning early keeps a settled head from taking a step, even if a step size is zero.
        if (Settled)
        {
            return;
        }

        // The axes step independently; with the default rates both finish on the eleventh tick,
        // for example -35° / 3.3333333° ≈ 10.5, which rounds up to 11.
        Pitch = Step(Pitch, TargetPitch, PitchStep);
        Yaw = Step(Yaw, TargetYaw, YawStep);
    }

    /// <summary>
    /// The sway as the matrix the rest orientation is composed with.
    /// </summary>
    public Matrix3f ToMatrix()
    {
        // Bank is always zero: the sway only pitches and yaws.
        return Matrix3f.FromEngineEulerAngles(pitch: Pitch, bank: 0.0f, yaw: Yaw);
    }

    /// <summary>Moves one axis value one step toward its target, and no further.</summary>
    private static float Step(float current, float target, float step)
    {
        // Exact equality is safe here because Step clamps onto the target, so the target value
        // itself is reached.
        if (current == target)
        {
            return current;
        }

        if (current < target)
        {
            float up = current + step;
            // Clamping stops the value from overshooting, which would otherwise make it oscillate
            // around the target.
            return up > target ? target : up;
        }

        float down = current - step;
        return down < target ? target : down;
    }
}
