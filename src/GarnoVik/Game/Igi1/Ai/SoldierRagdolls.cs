using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi1.Physics;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Physics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

internal sealed class SoldierRagdolls
{
    private readonly SoldierContext _context;
    private CollisionTriangleGather? _dropTriangles;
    private WorldRayCast? _dropTrace;

    public SoldierRagdolls(SoldierContext context)
    {
        _context = context;
        // Rigs are keyed by animation set, so bodies sharing a set share one skeleton.
        RagdollRigs = new Dictionary<BoneAnimationSet, RagdollSkeleton>();
    }

    public Dictionary<BoneAnimationSet, RagdollSkeleton> RagdollRigs { get; }

    public RagdollWorld? RagdollWorld { get; set; }

    /// <summary>
    /// Supplies the world for dropped weapons: a triangle gather and a world ray
    /// cast. The ragdoll world is rebuilt on its next use.
    /// </summary>
    public void SetDroppedWeaponWorld(CollisionTriangleGather? triangles, WorldRayCast? trace)
    {
        _dropTriangles = triangles;
        _dropTrace = trace;
        // Clearing the world forces RagdollWorldForCorpses to rebuild with the new triangles and
        // trace.
        RagdollWorld = null;
    }

    /// <summary>
    /// The body's ragdoll skeleton, built on first use from the animation set and
    /// cached. Null when the skeleton cannot drive a ragdoll.
    /// </summary>
    public RagdollSkeleton? RagdollRigFor(BoneAnimationSet set, MefModel model)
    {
        if (RagdollRigs.TryGetValue(set, out RagdollSkeleton? cached))
        {
            return cached;
        }

        try
        {
            cached = RagdollSkeleton.Build(set.Skeleton, RagdollLimits.Measure(set), model);
        }
        catch (ArgumentException exception)
        {
            _context.Logger.Warning(
                "Soldier",
                $"Skeleton {set.Skeleton.Id} cannot drive a ragdoll: {exception.Message}");
            // A failed build is not cached, so the next call for the same set tries again and
            // warns again.
            return null;
        }

        RagdollRigs[set] = cached;
        return cached;
    }

    /// <summary>
    /// The level's ragdoll world for corpses, built on first use from the
    /// context's cast, its ground query and the dropped-weapon world.
    /// </summary>
    public RagdollWorld RagdollWorldForCorpses()
    {
        if (RagdollWorld is { } cached)
        {
            return cached;
        }

        // With no ground query the ragdoll world is built without ground.
        Igi1HumanAi.GroundQuery? ground = _context.MakeGroundQuery();
        RagdollWorld = new RagdollWorld(
            _context.Cast,
            ground is null ? null : new RagdollGround((double x, double y, double z, out double groundZ) => ground(x, y, z, out groundZ)))
        {
            Triangles = _dropTriangles,
            Trace = _dropTrace,
        };
        return RagdollWorld;
    }
}
