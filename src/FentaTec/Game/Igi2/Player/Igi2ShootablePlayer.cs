using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The single shootable body a human player's task-graph node publishes for hit
/// detection. All parts are traced at once with one
/// <see cref="Igi2BoneCollider.TraceLines"/> call and the nearest result is read.
/// </summary>
public sealed class Igi2ShootablePlayer : IShootableBodies, IShootableBody
{
    private readonly Igi2HumanPlayer _human;

    /// <summary>A single reusable single-line trace.</summary>
    private readonly WorldLineTrace _trace = new(1);

    public Igi2ShootablePlayer(GameTask task, Igi2HumanPlayer human)
    {
        Task = task;
        _human = human;
        // Full damage unless an initializer sets another scale.
        DamageScale = 1f;
    }

    /// <summary>
    /// Scales this target's contribution to a shared impact. Default 1.
    /// </summary>
    public float DamageScale { get; init; }

    public GameTask Task { get; }

    public IEnumerable<IShootableBody> Bodies()
    {
        // A dead player publishes no bodies, so rounds pass through the corpse.
        if (!_human.IsDead)
            yield return this;
    }

    /// <summary>
    /// Passing rounds need no reaction from a player body.
    /// </summary>
    public void RoundPassed(Vector3d origin, Vector3d target, GameTask struck)
    {
    }

    /// <summary>
    /// Traces a round's full extent against the body and reports the nearest
    /// strike. Returns false on a miss.
    /// </summary>
    public bool TryMeet(Vector3d origin, Vector3d target, out HumanHit hit)
    {
        hit = default;
        // A player without a collider cannot be hit and reports a miss.
        Igi2BoneCollider collider = _human.Collider;
        if (collider is null)
            return false;

        _trace.Starts[0] = origin;
        _trace.Ends[0] = target;
        _trace.Count = 1;
        // Clears the previous call's result first, since the trace object is reused across calls
        // and would otherwise keep a stale hit.
        _trace.Intersections[0] = new WorldIntersection();
        collider.TraceLines(_trace);

        WorldIntersection result = _trace.Intersections[0];
        if (!result.IsHit)
            return false;

        // Distance is measured from the round's origin to the strike point, not to the trace end.
        hit = new HumanHit(result.Position, Vector3d.Distance(origin, result.Position),
            12, 0f, 0f, result.Sector, -1, default, default);
        return true;
    }
}
