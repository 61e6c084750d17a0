/*
 * Answers ray queries against the placed soldiers and manages their lower-detail meshes.
 * SoldierHitTesting walks every group and member and runs a coarse sphere test before the costlier
 * per-bone cast. TryPick uses the simulation position, while TryCastMember, which Bodies wraps per
 * member, prefers the last drawn position and poses when frame smoothing is on.
 * SoldierLevelOfDetail finds the lower levels by model name, then creates, feeds and destroys each
 * member's level mesh. Follow queues poses, Flush later skins and uploads them in order, and Drop
 * clears all of a member's level state.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Igi1;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>Vision/hit queries over the placed soldier groups.</summary>
internal sealed class SoldierHitTesting(
    List<SoldierGroup> groups,
    SoldierSimulation sim,
    SoldierFrameInterpolator frames,
    IFentaTecLogger logger)
{
    /// <summary>
    /// Scales the drawn position, which is kept in meters, into world units; e.g. a DrawnWhere of
    /// 1.5 m becomes 6144 units.
    /// </summary>
    private const double UnitsPerMeter = 4096d;

    private readonly List<SoldierGroup> _groups = groups;
    private readonly SoldierSimulation _sim = sim;
    private readonly SoldierFrameInterpolator _frames = frames;
    private readonly IFentaTecLogger _logger = logger;
    /// <summary>
    /// Reads each group's collision mesh and, when ragdolls are enabled, asks the simulation for a
    /// corpse rig, so any work behind those calls happens before play; only the counts are logged.
    /// </summary>
    public void WarmHitTestCaches()
    {
        int meshes = 0;
        int rigs = 0;
        foreach (SoldierGroup group in _groups)
        {
            try
            {
                if (group.Body.CollisionMesh is not null)
                {
                    meshes++;
                }
            }
            catch (PackFormatException ex)
            {
                // An unusable mesh only logs a warning; the group is still checked for a rig.
                _logger.Warning("Soldier", $"A soldier collision mesh was not usable: {ex.Message}");
            }

            // The rig is requested with the first soldier's bone set for the whole group, so a
            // group with no soldiers gets no rig.
            if (GameplayCVars.Ragdoll.Value
                && group.Body.Model is MefModel soldierModel
                && group.Soldiers.Count > 0
                && _sim.RagdollRigFor(
                    group.Soldiers[0].Agent.View.Bones.Set, soldierModel) is not null)
            {
                rigs++;
            }
        }

        _logger.Information(
            "Soldier",
            $"Prepared {meshes} soldier collision mesh(es) and {rigs} corpse rig(s) before play.");
    }
    /// <summary>
    /// Returns the nearest hit within reach over active soldiers whose group has a collision mesh;
    /// with no hit the outputs stay at an empty name, double.MaxValue distance, default feet and
    /// zone -1.
    /// </summary>
    public bool TryPick(
        Vector3d originUnits,
        Vector3d direction,
        double reachUnits,
        out string name,
        out double distanceUnits,
        out Vector3d feetUnits,
        out int zone)
    {
        name = string.Empty;
        distanceUnits = double.MaxValue;
        feetUnits = default;
        zone = -1;
        double directionLength = Math.Sqrt(
            (direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // A zero-length direction cannot be normalised, so the pick fails at once.
        if (directionLength <= 0d)
        {
            return false;
        }

        // Normalises the direction so reachUnits measures real distance; e.g. (0,3,4) has length 5
        // and becomes (0,0.6,0.8), and rayEnd lands reach units along it.
        var unit = new Vector3d(
            direction.X / directionLength,
            direction.Y / directionLength,
            direction.Z / directionLength);
        Vector3d rayEnd = new(
            originUnits.X + unit.X * reachUnits,
            originUnits.Y + unit.Y * reachUnits,
            originUnits.Z + unit.Z * reachUnits);
        bool found = false;

        foreach (SoldierGroup group in _groups)
        {
            MefCollisionMesh? mesh = group.Body.CollisionMesh;
            // Picking skips a group without a mesh entirely, unlike TryCastMember, which falls
            // back to the plain body cast.
            if (mesh is null)
            {
                continue;
            }

            foreach (SoldierMember member in group.Soldiers)
            {
                SoldierView view = member.Agent.View;
                // Only inactive soldiers are skipped here; dead ones are not filtered, unlike
                // Bodies.
                if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
                {
                    continue;
                }

                Vector3d feet = new(
                    view.Position.X,
                    view.Position.Y,
                    _sim.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z));
                // Coarse sphere 3686 units above the snapped feet, radius 8192; a ray missing it
                // within reach skips the mesh cast.
                var coarseCenter = new Vector3d(feet.X, feet.Y, feet.Z + 3686d);
                if (!SoldierSimulation.RaySphere(
                        originUnits,
                        unit,
                        coarseCenter,
                        8192d,
                        reachUnits,
                        out _))
                {
                    continue;
                }

                Matrix3f orientation = view.Orientation;
                // The orientation's second column is the body's up axis.
                var up = new Vector3f(orientation.M12, orientation.M22, orientation.M32);
                if (!HumanHitTest.TryCastMesh(
                        originUnits,
                        rayEnd,
                        feet,
                        up,
                        mesh,
                        view.Pose(),
                        view.RootSample.Z,
                        out HumanHit hit)
                    || hit.Distance >= distanceUnits)
                {
                    continue;
                }

                distanceUnits = hit.Distance;
                // A group without an instance is reported by the generic name.
                name = group.Instance?.Name ?? "soldier";
                feetUnits = feet;
                zone = hit.Zone;
                found = true;
            }
        }

        return found;
    }

    // Every placed, currently active and living squad member as a hit target; each body
    // question runs the same member cast as TryCastMember.
    public IEnumerable<IShootableBody> Bodies()
    {
        foreach (SoldierGroup group in _groups)
        {
            foreach (SoldierMember member in group.Soldiers)
            {
                SoldierView view = member.Agent.View;
                if (!ConditionalContainerGate.IsTaskActive(view.Soldier)
                    || _sim.HealthOf(view).IsDead)
                {
                    continue;
                }

                // The body is created once per member and cached, so later enumerations yield the
                // same object; the filter runs again on each enumeration.
                yield return member.Body ??= new SoldierMemberBody(this, group, member);
            }
        }
    }

    /// <summary>
    /// Tests the shot segment origin→rayEnd against one member. A styled body decides first, then
    /// the coarse sphere test and then a blended, single-pose or mesh-less cast.
    /// </summary>
    internal bool TryCastMember(
        SoldierGroup group, SoldierMember member, Vector3d origin, Vector3d rayEnd,
        out HumanHit candidate)
    {
        // A mod's styled body answers first; an undecided answer falls through to the built-in test.
        if (member.Styled is { } styled && member.HasFrameState && !_sim.Rewound
            && SoldierRenderer.RunStyled(
                _logger, member, "A mod's soldier body's TryMeetRound",
                (styled, origin, rayEnd),
                met => (met.styled.TryMeetRound(met.origin, met.rayEnd, out HumanHit hit), hit),
                out (bool? Handled, HumanHit Hit) styledResult))
        {
            // A definite styled answer, hit or miss, is final; a null Handled or a false RunStyled
            // result continues below.
            if (styledResult.Handled.HasValue)
            {
                candidate = styledResult.Hit;
                return styledResult.Handled.Value;
            }
        }

        SoldierView view = member.Agent.View;
        // The shot's direction — the coarse sphere test uses it.
        var dx = rayEnd.X - origin.X;
        var dy = rayEnd.Y - origin.Y;
        var dz = rayEnd.Z - origin.Z;
        double dlen = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        // A zero-length shot keeps a default direction; with a collision mesh the coarse test then
        // fails because it requires dlen > 0.
        Vector3d direction = dlen > 0 ? new(dx / dlen, dy / dlen, dz / dlen) : default;
        // On the frame-smooth path the body is tested where it was last drawn; otherwise
        // at the simulation's own position, snapped to the ground.
        bool frameSmooth = !_sim.Rewound && _frames.FrameSmooth && member.HasFrameState;
        Vector3d feet;
        Matrix3f orientation;
        if (frameSmooth)
        {
            // DrawnWhere is the drawn root, so the root sample's height is subtracted to reach the
            // feet; e.g. (1,2,0.5) m gives (4096,8192,2048), and then z drops by RootSample.Z.
            Vector3d rootS = member.DrawnWhere * UnitsPerMeter;
            feet = new(rootS.X, rootS.Y, rootS.Z - view.RootSample.Z);
            orientation = member.DrawnOrientation;
        }
        else
        {
            feet = new(
                view.Position.X,
                view.Position.Y,
                _sim.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z));
            orientation = view.Orientation;
        }

        var up = new Vector3f(orientation.M12, orientation.M22, orientation.M32);

        MefCollisionMesh? mesh = group.Body.CollisionMesh;
        if (mesh is not null)
        {
            // Cheap coarse test against a sphere around the body's upper part first, so the
            // per-bone cast (and its pose sample) is skipped for clear misses.
            var headCenter = new Vector3d(feet.X, feet.Y, feet.Z + 3686.0);
            const double coarseRadius = 8192.0;
            var coarseDelta = origin - headCenter;
            // An origin already inside the sphere counts as a coarse hit, because a ray starting
            // inside could be missed by the intersection test; otherwise RaySphere is limited to
            // the segment length dlen.
            bool coarseHit = dlen > 0d
                && (coarseDelta.X * coarseDelta.X
                    + coarseDelta.Y * coarseDelta.Y
                    + coarseDelta.Z * coarseDelta.Z <= coarseRadius * coarseRadius
                    || SoldierSimulation.RaySphere(origin, direction, headCenter, coarseRadius, dlen, out _));
            if (!coarseHit)
            {
                candidate = default;
                return false;
            }

            // The cached presentation blend: both drawn skinned poses, blended by the pose blend factor.
            if (frameSmooth
                && member.SkinnedPose is { } skinned
                && member.PreviousSkinnedPose is { } previous)
            {
                return HumanHitTest.TryCastMeshBlended(
                    origin, rayEnd, member.DrawnWhere * UnitsPerMeter, up, mesh,
                    skinned, previous, member.DrawnOrientation, member.PoseBlend, out candidate);
            }

            BonePose pose = frameSmooth
                ? SoldierSimulation.PoseAtPresentationOrientation(
                    view, ref orientation)
                : view.Pose();
            // The mesh cast gets the root sample's height alongside the feet, as in TryPick.
            return HumanHitTest.TryCastMesh(
                origin, rayEnd, feet, up, mesh, pose, view.RootSample.Z, out candidate);
        }

        // A body without a collision mesh uses the plain body cast.
        return HumanHitTest.TryCast(
            origin, rayEnd, feet, up,
            frameSmooth
                ? SoldierSimulation.PoseAtPresentationOrientation(
                    view, ref orientation)
                : view.Pose(),
            out candidate,
            view.RootSample.Z);
    }

}

internal static class SoldierLevelOfDetail
{
    /// <summary>
    /// Derives each lower level's name by raising the last character of the previous name by one,
    /// e.g. body0 → body1 → body2, trying at most four levels. It stops at the first name that is
    /// missing, unskinned or has no buildable geometry. triangles[0] holds the first model's count,
    /// so triangles always has one more entry than the returned list.
    /// </summary>
    public static IReadOnlyList<SoldierLevel> FindLower(
        LoadedMission mission, string modelName, MefModel first, out int[] triangles)
    {
        var levels = new List<SoldierLevel>();
        List<int> trianglesByLevel = [first.TriangleCount];
        string child = modelName;
        for (int lod = 1; lod < 5 && child.Length > 0; lod++)
        {
            int variant = child[^1] + 1;
            child = string.Concat(child.AsSpan(0, child.Length - 1), stackalloc char[] { (char)variant });
            if (!mission.TryGetModel(child, out MefModel? model) || model is null)
            {
                break;
            }

            var skinModel = model;
            if (!MefSkinner.IsSkinned(skinModel))
            {
                break;
            }

            MeshGeometry? geometry = MefMeshBuilder.Build(skinModel);
            if (geometry is null)
            {
                break;
            }

            (LoadedPack pack, MtpInstance? instance) = SoldierMeshBuilder.FindInstance(mission, child);
            levels.Add(new(skinModel, geometry, instance, pack));
            trianglesByLevel.Add(skinModel.TriangleCount);
        }

        triangles = [.. trianglesByLevel];
        return levels;
    }

    /// <summary>
    /// Level 0 is the full body; a group without a MefModel or an instance always gets 0.
    /// </summary>
    public static int Select(
        ModelLodPolicy lod, SoldierGroup group, SoldierMember member,
        in Camera3D camera, float fieldOfView)
    {
        if (group.Body.Model is not { } model || group.Instance is not { } i)
        {
            return 0;
        }

        return lod.SelectBone(i.Name, model, group.Triangles, member.DrawnWhere, camera, fieldOfView);
    }

    /// <summary>
    /// Levels outside 1..Lower.Count, or a member with no skinned pose this frame, drop the level
    /// mesh. Otherwise the pose is queued for the next Flush, on a level switch or when posed is
    /// true.
    /// </summary>
    public static void Follow(
        IGraphicsDevice device, SoldierGroup group, SoldierMember member, int level, bool posed)
    {
        if (level <= 0 || level > group.Lower.Count || member.SkinnedPose is not { } skinned)
        {
            Drop(device, member);
            return;
        }

        SoldierLevel lower = group.Lower[level - 1];
        try
        {
            if (level != member.Level || !member.LevelMesh.IsValid)
            {
                // First use or a level switch: a matching-sized dynamic mesh, posed from a COPY of the
                // level's rest vertices — the copy is the per-frame skin's scratch, which must never be
                // the builder's output itself.
                Drop(device, member);
                // The copied rest vertices become the mesh's initial data and the member's skin
                // scratch.
                var pose = new Vertex3D[lower.Geometry.Vertices.Length];
                lower.Geometry.Vertices.CopyTo(pose, 0);
                member.LevelMesh = device.CreateAnimatedMesh(pose, lower.Geometry.Indices);
                member.LevelScratch = pose;
                member.Level = level;
                // The previous pose is queued before the current one, so Flush uploads both in
                // order and the current pose is uploaded last.
                Queue(member, member.PreviousSkinnedPose ?? skinned);
                posed = true;
            }

            if (posed)
            {
                Queue(member, skinned);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            Drop(device, member);
        }
    }

    // Skins every queued pose in order and uploads each to the level mesh.
    public static void Flush(IGraphicsDevice device, SoldierGroup group, SoldierMember member)
    {
        int count = member.LevelDeferredPoseCount;
        if (count == 0)
        {
            return;
        }

        // The count is cleared before skinning, so a failed flush never replays the same poses.
        member.LevelDeferredPoseCount = 0;
        // A level out of range or a missing scratch buffer leaves nothing to skin into.
        if (member.Level <= 0 || member.Level > group.Lower.Count || member.LevelScratch is not { } into)
        {
            // Nothing to skin into: the queued poses are dropped.
            member.LevelDeferredPoses[0] = null;
            member.LevelDeferredPoses[1] = null;
            return;
        }

        SoldierLevel lower = group.Lower[member.Level - 1];
        try
        {
            for (int skin = 0; skin < count; skin++)
            {
                BonePose cached = member.LevelDeferredPoses[skin]!;
                member.LevelDeferredPoses[skin] = null;
                Skin(lower.Model, cached, into);
                device.UpdateAnimatedMesh(member.LevelMesh, into);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            Drop(device, member);
        }
    }

    // A full two-slot queue slides its front out and the newcomer lands at the back.
    private static void Queue(SoldierMember member, BonePose pose)
    {
        BonePose[] deferred = member.LevelDeferredPoses;
        int depth = member.LevelDeferredPoseCount;
        if (depth == deferred.Length)
        {
            deferred[0] = deferred[1];
            deferred[1] = pose;
            return;
        }

        deferred[depth] = pose;
        member.LevelDeferredPoseCount = depth + 1;
    }

    /// <summary>
    /// Destroys the mesh only when its handle is valid and then resets every level field, so
    /// repeated calls only reset state.
    /// </summary>
    public static void Drop(IGraphicsDevice device, SoldierMember member)
    {
        if (member.LevelMesh.IsValid)
        {
            device.DestroyMesh(member.LevelMesh);
        }

        member.LevelMesh = default;
        member.LevelScratch = null;
        member.Level = 0;
        member.LevelDeferredPoseCount = 0;
        member.LevelDeferredPoses[0] = null;
        member.LevelDeferredPoses[1] = null;
    }

    /// <summary>
    /// Skins with a 1/4096 scale, the inverse of the 4096 units-per-meter factor.
    /// </summary>
    private static void Skin(MefModel model, BonePose pose, Vertex3D[] into) =>
        MefSkinner.Skin(model, pose, 1f / 4096f, into);
}
