/*
 * Moves a dropped gun one tick at a time in two ways. Advance takes an immutable state and applies
 * gravity. It then sweeps from the mesh's leading vertex along the whole tick's velocity, places
 * the mesh against any surface hit and bounces it. Last, it clamps the lowest vertex to the ground
 * and marks the gun resting once vertical speed is low. RetailGunDrop instead tracks only height
 * and a downward fall speed against a fixed rest height found by a vertical trace.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Physics;

/// <summary>
/// Per-tick motion of a dropped gun: gravity, a swept surface test from the mesh's leading point,
/// and a ground clamp with restitution until the gun comes to rest.
/// </summary>
public static class DroppedGunPhysics
{
    public const double GravityPerTick = 44.60088888888889;
    public const double CollisionRadius = 0.0;
    public const double Restitution = 0.25;
    public const double TangentialRetention = 0.55;
    public const double RestSpeed = 409.6;

    public static DroppedGunState Advance(
        DroppedGunState state, RagdollWorld world, DroppedGunCollider? collider = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (state.IsResting) return state;
        var velocity = state.Velocity - new Vector3d(0, 0, GravityPerTick);
        var position = state.Position;
        var travel = velocity;
        // Without a collider the sweep starts from the origin itself.
        var contactProbe = collider?.LeadingOffset(state.Orientation, travel) ?? default;
        if (travel.Length > 0 &&
            world.TrySurface(position + contactProbe, travel, travel.Length, out var contact, out var normal))
        {
            double clearance = collider?.ClearanceAlong(state.Orientation, normal) ?? 0;
            // Clearance puts the vertex that reaches furthest against the normal exactly on the
            // surface plane through the contact point.
            position = contact + normal * clearance;
            double normalSpeed = Vector3d.Dot(velocity, normal);
            if (normalSpeed < 0)
                velocity = (velocity - normal * normalSpeed) * TangentialRetention
                    - normal * normalSpeed * Restitution;
        }
        else
            position += travel;

        bool touchedGround = false;
        double lowestLocalZ = collider?.LowestZ(state.Orientation) ?? 0;
        // Advance never changes the orientation, so LowestZ gives the same offset every tick.
        if (world.TryGround(position, out var groundZ) && position.Z + lowestLocalZ <= groundZ)
        {
            position = new Vector3d(position.X, position.Y, groundZ - lowestLocalZ);
            if (velocity.Z < 0)
                velocity = new Vector3d(
                    velocity.X * TangentialRetention, velocity.Y * TangentialRetention, -velocity.Z * Restitution);
            touchedGround = true;
        }

        // A falling bounce keeps a quarter of the speed, so a landing faster than 1638.4 downward
        // still bounces; e.g. -1000 becomes 250, which rests.
        bool nowResting = touchedGround && Math.Abs(velocity.Z) < RestSpeed;
        if (nowResting) velocity = default;
        return new DroppedGunState(position, state.Orientation, velocity, nowResting);
    }
}

public sealed class RetailGunDrop
{
    /// <summary>
    /// Height above the traced floor at which a dropped gun's origin rests.
    /// </summary>
    public const double RestAboveSurface = 409.6;
    public const double TraceAbove = 2048;
    public const double TraceBelow = 204_800;
    public const double StopSpeed = 409.6;

    public RetailGunDrop(Vector3d position, double restHeight)
    {
        Position = position;
        RestHeight = restHeight;
    }

    public Vector3d Position { get; private set; }
    public double RestHeight { get; }
    public double FallSpeed { get; private set; }
    public bool IsResting { get; private set; }

    /// <summary>
    /// Lays the gun flat on the floor, keeping the yaw of the hand that carried it.
    /// </summary>
    public static Matrix3f LyingOrientation(Matrix3f hand)
    {
        float yaw = MathF.Atan2(hand.M21, hand.M11);
        return Matrix3f.FromEngineEulerAngles(0, MathF.PI / 2, yaw);
    }

    public static double RestHeightBelow(Vector3d position, WorldRayCast? trace)
    {
        var start = new Vector3d(position.X, position.Y, position.Z + TraceAbove);
        var end = new Vector3d(position.X, position.Y, position.Z - TraceBelow);
        // A missing trace delegate, or a trace with no hit, leaves the rest height at the current
        // Z.
        return
            trace?.Invoke(start, end, out var hit) == true
                ? hit.Position.Z + RestAboveSurface
                : position.Z;
    }

    /// <returns>True when the gun touched the floor this tick.</returns>
    public bool Tick()
    {
        if (IsResting) return false;
        bool contact = false;
        if (Position.Z < RestHeight)
        {
            Position = new Vector3d(Position.X, Position.Y, RestHeight);
            // FallSpeed is positive downward, so halving and negating it turns a landing into a
            // bounce. E.g. 2000 becomes -1000, still above StopSpeed, so the gun rises 1000 on
            // this tick.
            FallSpeed *= -0.5;
            contact = true;
        }
        if (Position.Z <= RestHeight && Math.Abs(FallSpeed) < StopSpeed)
        {
            FallSpeed = 0;
            IsResting = true;
        }
        else
        {
            // The move uses the speed from before gravity is added, so the first tick from zero
            // speed does not move the gun.
            Position = new Vector3d(Position.X, Position.Y, Position.Z - FallSpeed);
            FallSpeed += DroppedGunPhysics.GravityPerTick;
        }
        return contact;
    }
}
