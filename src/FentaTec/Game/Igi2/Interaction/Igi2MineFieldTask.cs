/*
 * Sets off a mine field's explosion at its target task. The target id is resolved through
 * TaskById, and its position is read from a camera target, a human, or a script value. That
 * position can be snapped to the ground with a collision trace before it is passed to the
 * explosion world. Delays become ticks by multiplying by 30 in X87Single arithmetic, and radii are
 * scaled by 4096 the same way. The explosion world is picked up when level services are bound.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>IGI-2's delayed, ground-snapped explosion for a <c>MOBJ_MINE</c> field task.</summary>
public sealed class Igi2MineFieldTask : MineFieldTask
{
    [LevelService] public Igi2ExplosionWorld? Explosions { get; set; }
    public Igi2CollisionWorld? Collision { get; set; }
    /// <summary>
    /// The default lookup finds nothing, so Explode returns early unless this is replaced.
    /// </summary>
    public Func<int, object?> TaskById { get; set; } = static _ => null;
    protected override int DelayBetweenTicks => X87Single.ToInt32((X87Single)DelayBetween * (X87Single)30.0);

    public override void Explode()
    {
        // Only ids 0 to 4095 are looked up. A dead human, or a target with no known position,
        // cancels the blast.
        if (TargetId is < 0 or >= 4096) return;
        var target = TaskById(TargetId); if (target is null or Igi2Human { IsDead: true }) return;
        var at = TargetPosition(target); if (at is null) return;
        if (SnapToGround) at = Ground(at.Value, target);
        // Example: Delay 2 gives a period of 60, and Radius 1.5 gives a fullRange of 6144.
        Explosions?.New(at.Value, count: 1, period: X87Single.ToInt32((X87Single)Delay * (X87Single)30.0), damage: DamageScale,
            fullRange: ((X87Single)Radius * (X87Single)4096.0).F, falloffRange: ((X87Single)FalloffRadius * (X87Single)4096.0).F, burnRange: 1536f * 4,
            fragmentCount: Fragments, fireballCount: Fireballs, ground: null, fragmentModel: "1009_01_1",
            sound: Sound, aiEvent: -1, aiEventFlags: 0, aiEventRange: 307200f, null, null, Igi2ExplosionFalloff.Linear);
    }

    /// <summary>
    /// Camera targets are tested before humans, so a human that is also a camera target uses its
    /// camera position. Other tasks need a script value named Position that holds a Vector3d.
    /// </summary>
    private static Vector3d? TargetPosition(object? target) => target switch
    {
        IIgi2CameraTarget v => v.CameraTargetPosition,
        Igi2Human h => h.Position,
        GameTask t when t.TryGetScriptValue("Position", out var p) && p is Vector3d v => v,
        _ => null
    };

    private Vector3d Ground(Vector3d at, object? target)
    {
        if (Collision is null) return at;
        // The trace ignores the target's own collision, so the target cannot be taken for the
        // ground.
        var trace = new WorldLineTrace(1) { Includes = owner => !ReferenceEquals(owner, target) };
        // The trace runs along negative Z first, then positive Z if nothing was hit. Only Z is
        // replaced.
        foreach (var down in new[] { -1638400.0, 1638400.0 })
        {
            trace.Starts[0] = at; Collision.NextZ(trace, [down], Igi2CollisionWorld.TerrainGroup | Igi2CollisionWorld.EveryTypeGroup);
            if (trace.Intersections[0].IsHit) return new Vector3d(at.X, at.Y, trace.Intersections[0].Position.Z);
        }
        return at;
    }

    /// <summary>
    /// The explosion world is replaced only when the catalog has one, so an existing value is kept
    /// otherwise.
    /// </summary>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Igi2ExplosionWorld>(out var e)) Explosions = e;
    }
}
