/*
 * Fire casts one line from the request position along the orientation's column (elements 1, 4, 7)
 * for Range × 4096 units. A miss drops the lock. A hit resolves the collider's owner to a task,
 * looked up by level id for collision owners and falling back to the owner itself, and records it.
 * Release drops the lock and turns the held laser dot off. Every path returns Nothing.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Igi2.Weapons;

/// <summary>
/// Fire (<c>igi2sp.exe</c> <c>0x49B650</c> / <c>0x49C45F</c>) + release
/// (<c>0x49BE30</c> / <c>0x49C96F</c>): the beam-visibility frame records the hit task and the first-hit tick.
/// </summary>
internal sealed class Igi2LaserDesignatorFire : IIgi2FireHandler
{
    /// <summary>
    /// One reusable single-line trace; Fire rewrites its start, end and filter settings on each
    /// call.
    /// </summary>
    private readonly WorldLineTrace _trace = new(1);

    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        // The dot is switched on before the early-return checks, so it stays on even without
        // designator state or a world.
        request.Weapon.Inventory.Current?.IsLaserDotOn = true;
        if (request.Weapon.LaserDesignator is not { } state || request.Weapon.World is not { } world)
            return Igi2FireResult.Nothing;

        var tp = (Igi2LaserDesignatorTask)request.FireTypeParameters;
        var orient = request.Orientation;
        X87Single range = (X87Single)tp.Range * 4096d;
        Vector3d pos = request.Position;
        _trace.Starts[0] = pos;
        // Example: Range 2 gives 8192 units, so the end lies 8192 units along the orientation
        // column.
        _trace.Ends[0] = new Vector3d(((X87Single)orient[1] * range + (X87Single)pos.X).Value,
            (range * (X87Single)orient[4] + (X87Single)pos.Y).Value,
            (range * (X87Single)orient[7] + (X87Single)pos.Z).Value);
        _trace.Mesh = 0;
        _trace.TracePortals = false;
        _trace.IgnoreMaterial = 0;
        var query = new WeaponCollisionQuery(request.Operator, null, 1f);
        // Owners that are not weapon-collision targets always count; targets decide through the
        // operator's query.
        _trace.Includes = owner => owner is not IWeaponCollisionTarget target || target.EvaluateWeaponCollision(ref query);
        world.Collision.TraceLines(_trace, 0xFFFFFFFFu);

        WorldIntersection hit = _trace.Intersections[0];
        if (!hit.IsHit || hit.HitObject is not { } collider)
        {
            state.LoseLock();
            return Igi2FireResult.Nothing;
        }

        // the server has no runtime handles, so the hit is identified by its level id
        object? task = collider.Owner is Igi2.Collision.Igi2CollisionOwner owner
            ? state.TaskById(owner.LevelId) ?? owner
            : collider.Owner;
        // Re-hitting the same task keeps the original tick, so time since first contact keeps
        // growing; a new target restarts it.
        if (state.HitTask != task)
        {
            state.HitTask = task;
            state.TickFirstHit = state.LevelTick();
        }

        return Igi2FireResult.Nothing;
    }

    public Igi2FireResult Release(in Igi2FireRequest request)
    {
        request.Weapon.LaserDesignator?.LoseLock();
        request.Weapon.Inventory.Current?.IsLaserDotOn = false;
        return Igi2FireResult.Nothing;
    }
}
