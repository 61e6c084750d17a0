/*
 * Runs one AI vehicle's gun each tick: Tick calls Track to keep or drop a remembered target
 * position, and fires only after a cooldown and when the target was already being tracked. Track
 * accepts a sighting only with line of sight and inside the view cone from InsideAuthoredView. A
 * target stays remembered for up to TargetRetentionTicks hidden ticks. Positions use 4096 units
 * per metre.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Ai;

/// <summary>
/// Shot data returned by Tick; Owner and WeaponScriptId are settable after creation, and
/// WeaponScriptId starts empty.
/// </summary>
public record struct VehicleCombatShot(
    Vector3d Origin,
    Vector3d Target,
    Vector3f Direction,
    MissileType MissileType,
    float MuzzleVelocityMetresPerSecond,
    string ModelName)
{
    public FentaTec.Engine.Tasks.GameTask? Owner { get; set; }
    public string WeaponScriptId { get; set; } = string.Empty;
    public bool IsHitscan { get; init; }
}

public sealed class AiVehicleCombat
{
    public const int TargetRetentionTicks = 600;
    public const float CapturedMuzzleForwardMetres = 1.44f;
    public const float CapturedMuzzleHeightMetres = 1.39f;

    private bool _hasTarget;
    private int _retentionTicks;
    private int _cooldownTicks;
    private FentaTec.Core.Numerics.Vector3d _lastTarget;

    public bool HasTarget => _hasTarget;
    public int RetentionTicks => _retentionTicks;

    /// <summary>
    /// Returns null on any tick that does not fire.
    /// </summary>
    public VehicleCombatShot? Tick(in AiVehicleCombatInput input)
    {
        if (!input.IsVehicleActive || !input.CanFire ||
            input.RoundsPerMinute <= 0)
        {
            Reset();
            return null;
        }

        // The cooldown counts down on every active tick, even one with no target.
        if (_cooldownTicks > 0) _cooldownTicks--;

        // Track runs before the cooldown test, so retention updates every tick. It returns null on
        // the tick a target is first seen, so the earliest shot comes one tick after a sighting.
        if (!Track(in input).HasValue || _cooldownTicks > 0)
            return null;

        // Kept at least 1 so a very high RoundsPerMinute cannot fire on every tick.
        _cooldownTicks = Math.Max(1, GunTiming.TicksPerRound(input.RoundsPerMinute));
        var up = Normalized(input.VehicleOrientation.Column2, Vector3f.UnitY);
        // The muzzle sits 1.44 m along the vehicle's up axis plus 1.39 m on world Z; with up =
        // (0,0,1) it is 2.83 m, or 11591.68 units, above the position.
        var origin = input.VehiclePosition + new Vector3d(
            up.X * CapturedMuzzleForwardMetres * 4096d,
            up.Y * CapturedMuzzleForwardMetres * 4096d,
            (up.Z * CapturedMuzzleForwardMetres + CapturedMuzzleHeightMetres) *
            4096d);
        var direction = Normalized(new Vector3f(
            (float)(_lastTarget.X - origin.X),
            (float)(_lastTarget.Y - origin.Y),
            (float)(_lastTarget.Z - origin.Z)), up);
        return new VehicleCombatShot(
            origin, _lastTarget, direction, MissileType.Bomb,
            input.MuzzleVelocityMetresPerSecond >= 100 ? input.MuzzleVelocityMetresPerSecond : 40,
            "110_02_1");
    }

    /// <summary>
    /// Updates remembered-target expiry without requiring the actor to be able
    /// to spend its weapon cooldown.
    /// </summary>
    public Vector3d? Track(
        in AiVehicleCombatInput input,
        bool retainWhileHidden = true)
    {
        if (!input.IsVehicleActive || !input.CanFire)
        {
            Reset();
            return null;
        }

        // While visible, each tick resets retention to 600; while hidden, it drops by one per
        // tick, and once it reaches 0 the next hidden tick clears the target.
        bool visible = input.HasLineOfSight && InsideAuthoredView(in input);
        bool newlyFound = false;
        if (visible)
        {
            newlyFound = !_hasTarget;
            _hasTarget = true;
            _retentionTicks = TargetRetentionTicks;
            _lastTarget = input.TargetPosition;
        }
        else if (_hasTarget && _retentionTicks > 0 && retainWhileHidden)
        {
            _retentionTicks--;
        }
        else
        {
            _hasTarget = false;
            _retentionTicks = 0;
        }

        return _hasTarget && !newlyFound ? _lastTarget : null;
    }

    private static bool InsideAuthoredView(in AiVehicleCombatInput input)
    {
        var delta = input.TargetPosition - input.VehiclePosition;
        double rangeUnits = delta.Length;
        // Rejects a target beyond ViewLengthMetres (converted to units) and one at the vehicle
        // itself, which would divide by zero below.
        if (rangeUnits > input.ViewLengthMetres * 4096d ||
            rangeUnits <= 1e-6)
        {
            return false;
        }
        var local = new Vector3f(
            (float)(delta.X / rangeUnits),
            (float)(delta.Y / rangeUnits),
            (float)(delta.Z / rangeUnits));
        var forward = Normalized(input.VehicleOrientation.Transform(local), Vector3f.UnitY);
        double planarLength = Math.Sqrt(forward.X * forward.X + forward.Y * forward.Y);
        // Azimuth is measured from +Y in the XY plane: a ViewGammaDegrees of 90 allows ±45°. The
        // check is skipped for a gamma of 360 or more, or for a target straight up or down.
        if (input.ViewGammaDegrees < 360 && planarLength > 1e-6)
        {
            double azimuth = Math.Acos(Math.Clamp(forward.Y / planarLength, -1, 1)) *
                             180.0 / Math.PI;
            if (azimuth > input.ViewGammaDegrees * 0.5) return false;
        }
        // Elevation from asin(Z) must be within half of ViewAlphaDegrees; an alpha of 180 or more
        // skips the check.
        if (input.ViewAlphaDegrees < 180 &&
            Math.Abs(Math.Asin(Math.Clamp(forward.Z, -1f, 1f)) * 180.0 / Math.PI) >
            input.ViewAlphaDegrees * 0.5) return false;
        return true;
    }

    private void Reset()
    {
        _hasTarget = false;
        _retentionTicks = 0;
        // Clearing the cooldown lets the vehicle fire on the first eligible tick after it becomes
        // active again.
        _cooldownTicks = 0;
        _lastTarget = default;
    }

    private static Vector3f Normalized(Vector3f value, Vector3f fallback)
    {
        float lengthSquared = value.X * value.X + value.Y * value.Y + value.Z * value.Z;
        float length = MathF.Sqrt(lengthSquared);
        // The negated comparison also returns the fallback when the length is NaN.
        return !(length > 1e-6f) ? fallback : value * (1f / length);
    }
}
