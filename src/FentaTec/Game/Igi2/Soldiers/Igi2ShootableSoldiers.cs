using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>
/// The soldiers of a level, wearing the <see cref="IShootableBodies"/> the gun reads
/// (<c>CBody::MeetLine</c> over each body's bone hierarchy) so a shot can strike them.
/// <c>igi2.dll</c> @ 0x1000B7BE.
/// </summary>
public sealed class Igi2ShootableSoldiers : IShootableBodies
{
    /// <summary>
    /// Multiplies damage dealt to these bodies; 1 leaves it unchanged.
    /// </summary>
    public float DamageScale { get; init; } = 1f;
    private readonly List<Body> _bodies = new();

    public Igi2ShootableSoldiers(IEnumerable<Igi2HumanSoldierTask> soldiers)
    {
        // A null sequence is rejected up front rather than failing inside the loop.
        ArgumentNullException.ThrowIfNull(soldiers);
        foreach (Igi2HumanSoldierTask task in soldiers)
        {
            Igi2HumanSoldier? body = task.Body;
            // A task with no body, or a body with no collider, can never be struck, so it is left
            // out of the shootable set for good.
            if (body?.Collider == null) continue;
            _bodies.Add(new Body(task, body));
        }
    }

    /// <summary>
    /// Dead or inactive soldiers are filtered lazily on each enumeration, so a body that dies
    /// mid-level stops being shootable without rebuilding the list.
    /// </summary>
    public IEnumerable<IShootableBody> Bodies()
    {
        foreach (Body body in _bodies)
        {
            if (body.Soldier.IsDead || !body.Soldier.IsActive) continue;
            yield return body;
        }
    }

    /// <summary>
    /// The scene feeding a round's past to the soldiers' minds — <c>igi2.exe</c>
    /// <c>CHuman::IsHearing</c> (@ 0x004045b0). Every soldier not on team 1 whose mind is a
    /// human AI and whose head the round passes near (<see cref="Igi2GunShot.Hears"/>) is
    /// handed a hear-fire event, its level the head's distance from the origin plus 4096.
    /// The struck task is not read.
    /// </summary>
    public void RoundPassed(Vector3d origin, Vector3d target, GameTask? struck)
    {
        foreach (Body row in _bodies)
        {
            Igi2HumanSoldier soldier = row.Soldier;
            // Team 1 hears no passing round; only a human AI mind is told.
            if (soldier.Team == 1 || soldier.Mind is not Igi2HumanAi brain) continue;
            // Only the head position decides hearing; the rest of the body is not tested.
            Vector3d head = soldier.CheapHeadBonePosition();
            if (!Igi2GunShot.Hears(origin, target, head, out Vector3d nearestPoint)) continue;
            // Each component is subtracted in X87Single to match the native float arithmetic; the
            // same offset is later sent as the event's direction.
            float distance = ((X87Single)head.X - (X87Single)origin.X).F;
            float v = ((X87Single)head.Y - (X87Single)origin.Y).F;
            float w = ((X87Single)head.Z - (X87Single)origin.Z).F;
            // The level is the straight-line head distance plus 4096, so a head 100 units from the
            // muzzle gets level 4196; nearer heads always get lower levels.
            float level = (X87Single.Sqrt((X87Single)distance * (X87Single)distance + (X87Single)v * (X87Single)v
                + (X87Single)w * (X87Single)w) + (X87Single)4096d).F;
            brain.Receive(new Igi2AiEvent(19, 0, 1090,
                level, origin, new Vector3f(distance, v, w), null, null, null));
        }
    }

    private sealed class Body : IShootableBody
    {
        private readonly WorldLineTrace _trace;

        public Body(Igi2HumanSoldierTask task, Igi2HumanSoldier soldier)
        {
            Task = task;
            Soldier = soldier;
            // One reusable single-line trace per body avoids allocating on every shot; a body is
            // not traced from two threads at once.
            _trace = new WorldLineTrace(1);
        }

        public GameTask Task { get; }
        public Igi2HumanSoldier Soldier { get; }

        public bool TryMeet(Vector3d origin, Vector3d target, out HumanHit hit)
        {
            hit = default;
            Igi2BoneCollider? collider = Soldier.Collider;
            // The collider can be cleared after construction, so it is read again on each shot.
            if (collider == null) return false;
            _trace.Starts[0] = origin;
            _trace.Ends[0] = target;
            _trace.Count = 1;
            // The intersection slot is reset first so a hit left from the previous shot is never
            // reported again.
            _trace.Intersections[0] = new WorldIntersection();
            collider.TraceLines(_trace);
            WorldIntersection meeting = _trace.Intersections[0];
            if (!meeting.IsHit) return false;
            // Distance is measured from the shot origin to the meeting point, so the nearest body
            // along the line can be chosen.
            hit = new HumanHit(
                meeting.Position,
                Distance: Vector3d.Distance(origin, meeting.Position),
                Zone: 12,                       // an NPC body
                LocalForward: 0f,
                LocalSide: 0f,
                Bone: -1);
            return true;
        }
    }
}
