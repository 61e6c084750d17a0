using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Physics;
using FentaTec.Game.World;
namespace FentaTec.Game.Igi1.Ai;

// Ragdolls for the dead: a body's skeleton is driven by a rig built from its
// motion and model.
internal sealed class SoldierRagdolls(SoldierContext context)
{
    // One rig per motion and model; Measure walks the whole sequence, so it is
    // built once, not per body.
    public Dictionary<(BoneAnimationSet Set, MefModel Model), RagdollSkeleton?> RagdollRigs { get; } = new();

    // Joint limits measured once per motion and shared by every model that plays it.
    private readonly Dictionary<BoneAnimationSet, RagdollLimits> _limits = new();

    public RagdollWorld? RagdollWorld { get; set; }
    private CollisionTriangleGather? _dropTriangles;
    private WorldRayCast? _dropTrace;

    public void ForgetRigs()
    {
        // Limits are cleared too, since they are keyed by motion alone and would outlive the rigs.
        RagdollRigs.Clear();
        _limits.Clear();
    }

    // The next level's world replaces the old one's; the ragdoll world is
    // rebuilt against it.
    public void SetDroppedWeaponWorld(CollisionTriangleGather? triangles, WorldRayCast? trace)
    {
        _dropTriangles = triangles;
        _dropTrace = trace;
        // Cleared so the next corpse builds a ragdoll world against the new geometry.
        RagdollWorld = null;
    }

    public RagdollSkeleton? RagdollRigFor(BoneAnimationSet set, MefModel model)
    {
        // A rig is cached only after a successful build, so a skeleton that throws is retried and
        // warned about on every call.
        if (RagdollRigs.TryGetValue((set, model), out var rig))
            return rig;

        try
        {
            if (!_limits.TryGetValue(set, out var limits))
                _limits[set] = limits = RagdollLimits.Measure(set);
            rig = RagdollSkeleton.Build(set.Skeleton, limits, model);
        }
        catch (ArgumentException ex)
        {
            context.Logger.Warning("Soldier", $"Skeleton {set.Skeleton.Id} cannot drive a ragdoll: {ex.Message}");
            return null;
        }

        RagdollRigs[(set, model)] = rig;
        return rig;
    }

    // One ragdoll world for every corpse, built on first use against the
    // current ground and drop geometry.
    public RagdollWorld RagdollWorldForCorpses()
    {
        if (RagdollWorld is { } world)
            return world;

        // The ground query may be null; the ragdoll world then gets no ground.
        var ground = context.MakeGroundQuery();
        return RagdollWorld = new RagdollWorld(context.Cast,
            ground is null ? null : new RagdollGround((double x, double y, double z, out double groundZ) => ground(x, y, z, out groundZ)))
        {
            Triangles = _dropTriangles,
            Trace = _dropTrace,
        };
    }
}
