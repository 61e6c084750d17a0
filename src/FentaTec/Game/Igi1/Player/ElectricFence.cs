using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>Dynamic state for the retail electric-fence shock.</summary>
public readonly record struct ElectricFenceShock(float Damage, bool IsLethal);

/// <summary>
/// Retail's per-body fence contact. While the cooldown is running, observed contacts are ignored
/// entirely. A fresh contact restarts the cooldown at 45 ticks; the shock applies zone 13 with the
/// supplied damage factor (0.5 by default).
/// </summary>
public static class ElectricFenceContact
{
    public const float DefaultDamageFactor = 0.5f;
    public const int Zone = 13;
    public const int CooldownTicks = 45;

    public static T? Advance<T>(ref int cooldownTicks, T? observedContact) where T : class
    {
        // The countdown runs before the contact test, so with 45 set a new shock lands on the 45th
        // later tick.
        if (cooldownTicks > 0) cooldownTicks--;
        return TryShock(ref cooldownTicks, observedContact);
    }

    public static T? TryShock<T>(ref int cooldownTicks, T? observedContact) where T : class
    {
        // A contact ignored during the cooldown does not restart it.
        if (observedContact is null || cooldownTicks > 0)
            return null;
        cooldownTicks = CooldownTicks;
        return observedContact;
    }

    public static ElectricFenceShock Shock(HumanHealth health, float damageFactor)
    {
        ArgumentNullException.ThrowIfNull(health);
        float damage = health.ApplyDirect(Zone, damageFactor);
        return new ElectricFenceShock(damage, health.IsDead);
    }
}

/// <summary>Current signed sideways step and backward crouch step.</summary>
public readonly record struct HumanBodyOffsets(float Sideways, float Forward);

/// <summary>
/// Retail LinearizedOffset update used by the set_pos_plus family. The sideways step eases toward
/// the requested side by SidewaysOffsetRange per OffsetEaseTicks, and only while crouching does
/// the forward step ease toward ForwardOffsetRange while the forward request is held.
/// </summary>
public static class HumanBodyOffset
{
    public const int State = 44;
    public const int CrouchedAnimationId = 19;

    public static float Rate(float range, int ticks)
    {
        // Zero or negative tick counts throw rather than giving an infinite or negative rate.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticks);
        return range / ticks;
    }

    public static float Ease(float current, float target, float rate)
    {
        // The step stops on the target, so the offset never overshoots and then oscillates.
        if (current < target)
            return current + rate <= target ? current + rate : target;
        if (current > target)
            return current - rate >= target ? current - rate : target;
        return current;
    }

    public static float SidewaysTarget(bool left, bool right, float range)
    {
        float target = 0f;
        // Left and right together cancel to zero.
        if (left) target = -range;
        if (right) target += range;
        return target;
    }

    public static float ForwardTarget(bool forward, bool crouching, float range)
        => crouching && forward ? range : 0f;

    public static HumanBodyOffsets Advance(HumanBodyOffsets offset, bool left, bool right,
        bool forward, bool crouching, HumanPlayerParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        float sideways = Ease(offset.Sideways, SidewaysTarget(left, right, parameters.SidewaysOffsetRange),
            Rate(parameters.SidewaysOffsetRange, parameters.OffsetEaseTicks));
        // Standing up freezes the forward offset at its current value rather than easing it back.
        if (!crouching)
            return new HumanBodyOffsets(sideways, offset.Forward);
        float backward = Ease(offset.Forward, ForwardTarget(forward, crouching, parameters.ForwardOffsetRange),
            Rate(parameters.ForwardOffsetRange, parameters.OffsetEaseTicks));
        return new HumanBodyOffsets(sideways, backward);
    }
}

/// <summary>
/// Body turn follower. <see cref="Step"/> turns an input into an angle, optionally averaging it with
/// the previous input, and softens small inputs. Keep one instance per channel so the averaged
/// state carries over between ticks.
/// </summary>
public sealed class HumanBodyTurn(bool averages)
{
    public const float SmallInput = 0.06f;
    private float _previousInput;

    public double Step(float input)
    {
        // Averaging halves a one-tick spike and keeps the last raw input, not the average, for the
        // next tick.
        float contribution = averages ? (input + _previousInput) * 0.5f : input;
        _previousInput = input;
        double angle = contribution * Math.PI;
        float magnitude = Math.Abs(contribution);
        if (magnitude < SmallInput)
            angle /= 2.0 - magnitude * 16.666666666666668;
        return angle;
    }

    public void Reset() => _previousInput = 0f;
}
