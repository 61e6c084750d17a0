using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// Projectile collision for one human body (bullets and punches): a bounded vertical cylinder or the
/// skinned collision mesh, plus bone-level assignment of a hit. The body-part bone nearest the segment
/// gives the hit zone, refined by the projectile's travel direction read against the body's own
/// facing, so the zone depends on the hitter and the victim only, not on the viewer.
/// </summary>
public static class HumanHitTest
{
    /// <summary>
    /// Hit cylinder used by <see cref="TryCast" />: its height above the foot point and its radius
    /// around the vertical axis through that point.
    /// </summary>
    public const double BodyHeightInUnits = 7_372.8;
    public const double BodyRadiusInUnits = 2_252.8;

    /// <summary>
    /// Per-thread reused world-space collision points for one crossing test. The points are consumed
    /// inside the same call, so only the calling thread's own scratch is ever live at once.
    /// </summary>
    [ThreadStatic]
    private static Vector3d[]? t_scratch;

    /// <summary>
    /// Nearest body crossing for a projectile from <paramref name="origin" /> toward
    /// <paramref name="end" /> against the body standing at <paramref name="position" />.
    /// The cylinder is vertical, axis `{position.X, position.Y}`, spanning
    /// `[position.Z, position.Z + BodyHeightInUnits]`; <paramref name="rootHeight" /> raises only the
    /// root used for bone assignment and the proximity zone.
    /// A start inside the cylinder is a crossing at distance zero.
    /// </summary>
    /// <param name="facing">
    /// Body heading; the zone split is decided by where the travel direction arrives in the body's
    /// own frame.
    /// </param>
    /// <param name="pose">
    /// Animation pose for bone assignment; <see langword="null" /> assigns no bone (<c>-1</c>).
    /// </param>
    /// <returns>
    /// <see langword="true" /> at the nearest crossing with a parameter in the segment, with
    /// <see cref="HumanHit.Contact" />, <see cref="HumanHit.Distance" />, <see cref="HumanHit.Zone" />
    /// and <see cref="HumanHit.Bone" />.
    /// </returns>
    public static bool TryCast(
        Vector3d origin,
        Vector3d end,
        Vector3d position,
        Vector3f facing,
        FentaTec.Formats.Animation.BonePose? pose,
        out HumanHit hit,
        double rootHeight = 0.0)
    {
        hit = default;

        Vector3d root = new(position.X, position.Y, position.Z + rootHeight);
        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (!TryCylinder(origin, direction, position, out double t))
        {
            return false;
        }

        Vector3d contact = new(
            origin.X + (direction.X * t),
            origin.Y + (direction.Y * t),
            origin.Z + (direction.Z * t));
        // Distance converts the segment parameter t into world units. For a segment 1000 long, t =
        // 0.25 gives 250.
        double length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // Travel is the reverse of the motion, pointing from the body back toward the shooter. It
        // falls back to +Y when the shot has no direction.
        Vector3f travel = new Vector3f((float)-direction.X, (float)-direction.Y, (float)-direction.Z)
            .NormalizedOr(Vector3f.UnitY, 0f);
        Vector3f forward = facing.NormalizedOr(Vector3f.UnitY, 0f);
        // This is the reversed travel in the body's horizontal frame. X is the component along the
        // facing, Y the component along the side. For example, with facing (0, 1) and a shot
        // moving along (0, -1), travel is (0, 1), so approachX = 1 and approachY = 0.
        float approachX = (travel.X * forward.X) + (travel.Y * forward.Y);
        float approachY = (travel.X * -forward.Y) + (travel.Y * forward.X);

        int bone = pose is null ? -1 : NearestBone(origin, direction, root, pose);
        int zone = HumanDamage.RefineByDirection(HumanDamage.ZoneOfBone(bone), approachX, approachY);
        // The proximity zone is considered only when the pose has more than four bones. It is
        // measured from the raised root, not from the contact point.
        if (pose is not null && 4 < pose.BoneCount)
        {
            Vector3d center = root;
            if (HumanDamage.TakesProximityZone(
                (float)DistanceToSegment(origin, direction, center),
                approachX))
            {
                zone = 15;
            }
        }

        // The cylinder has no material, exit flag or normal, so those fields take -1, false and
        // the default value.
        hit = new HumanHit(contact, t * length, zone, approachX, approachY, bone, -1, false, default);
        return true;
    }

    /// <summary>
    /// Mesh-skinned body crossing. Each collision vertex is skinned with its own bone of
    /// <paramref name="pose" /> (bones out of the pose's range use bone zero) and placed at
    /// <paramref name="feet" /> raised by <paramref name="rootHeight" />; the nearest face crossing
    /// gives contact, distance, bone, material, exit flag and surface normal.
    /// </summary>
    public static bool TryCastMesh(
        Vector3d origin,
        Vector3d end,
        Vector3d feet,
        Vector3f facing,
        FentaTec.Formats.World.MefCollisionMesh mesh,
        FentaTec.Formats.Animation.BonePose pose,
        double rootHeight,
        out HumanHit hit)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(pose);
        hit = default;

        int count = mesh.Vertices.Count;
        if (count == 0 || mesh.Faces.Length == 0)
        {
            return false;
        }

        Vector3d root = new(feet.X, feet.Y, feet.Z + rootHeight);
        // The scratch span is overwritten by the next call on this thread, so every use of these
        // points must finish inside this call.
        Span<Vector3d> world = Scratch(count);
        for (int index = 0; index < count; index++)
        {
            int bone = mesh.VertexBones[index];
            // The unsigned comparison also catches negative bone indices, sending them to bone
            // zero along with those past the end.
            if ((uint)bone >= (uint)pose.BoneCount)
            {
                bone = 0;
            }
            Vector3f p = mesh.Vertices[index];
            Matrix3f r = pose.Rotations[bone];
            Vector3f t = pose.Positions[bone];
            // Each vertex uses the rotation and offset of its single bone, then the raised root,
            // with no weighting between bones.
            world[index] = new Vector3d(
                root.X + (r.M11 * p.X) + (r.M12 * p.Y) + (r.M13 * p.Z) + t.X,
                root.Y + (r.M21 * p.X) + (r.M22 * p.Y) + (r.M23 * p.Z) + t.Y,
                root.Z + (r.M31 * p.X) + (r.M32 * p.Y) + (r.M33 * p.Z) + t.Z);
        }

        if (!NearestCrossing(origin, end, world, mesh, out MeshCrossing crossing))
        {
            return false;
        }

        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        Vector3d contact = crossing.Contact;
        int bone2 = crossing.Bone;

        Vector3f travel = new Vector3f((float)-direction.X, (float)-direction.Y, (float)-direction.Z)
            .NormalizedOr(Vector3f.UnitY, 0f);
        Vector3f forward = facing.NormalizedOr(Vector3f.UnitY, 0f);
        float approachX = (travel.X * forward.X) + (travel.Y * forward.Y);
        float approachY = (travel.X * -forward.Y) + (travel.Y * forward.X);
        int zone = HumanDamage.RefineByDirection(HumanDamage.ZoneOfBone(bone2), approachX, approachY);
        if (pose.BoneCount > 4)
        {
            Vector3d chain = root;
            if (HumanDamage.TakesProximityZone(
                (float)Vector3d.Distance(contact, chain),
                approachX))
            {
                zone = 15;
            }
        }

        hit = new HumanHit(contact, crossing.Distance, zone, approachX, approachY, bone2,
            crossing.Material, crossing.IsExit, crossing.Normal);
        return true;
    }

    /// <summary>
    /// Collision point scratch for <c>count</c> vertices on this thread, reused across calls; the
    /// buffer only ever grows for its own thread (see <see cref="t_scratch" />).
    /// </summary>
    private static Span<Vector3d> Scratch(int count)
    {
        Vector3d[]? buffer = t_scratch;
        if (buffer is null || buffer.Length < count)
        {
            // The buffer starts at 256 entries and is never shrunk. A smaller mesh later reuses
            // the larger buffer through a span of exactly count points.
            buffer = new Vector3d[Math.Max(count, 256)];
            t_scratch = buffer;
        }

        return buffer.AsSpan(0, count);
    }

    /// <summary>
    /// Nearest crossing of the segment from <paramref name="origin" /> to <paramref name="end" /> with
    /// the skinned body. The traced segment is lengthened backward past the origin by the farthest
    /// body point's distance plus one unit, so that whether the first surface met is an entry or an
    /// exit can be told. The extension is a measurement only: the returned contact and distance are
    /// the crossing's own, inside the segment. Mesh-less battle uses <see cref="TryCast" />.
    /// </summary>
    private static bool NearestCrossing(
        Vector3d origin,
        Vector3d end,
        ReadOnlySpan<Vector3d> world,
        FentaTec.Formats.World.MefCollisionMesh mesh,
        out MeshCrossing crossing)
    {
        crossing = default;
        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        double step = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        if (step <= 0.0)
        {
            return false;
        }

        // Behind is the largest distance from the origin to any body point, plus one unit. A trace
        // started that far back begins outside the whole body.
        double behind = 0.0;
        foreach (Vector3d point in world)
        {
            behind = Math.Max(behind, Vector3d.Distance(point, origin));
        }

        behind += 1.0;

        Vector3d scale = new(direction.X / step, direction.Y / step, direction.Z / step);
        Vector3d traced = new(
            origin.X - (scale.X * behind),
            origin.Y - (scale.Y * behind),
            origin.Z - (scale.Z * behind));
        Vector3d tracedDelta = new(end.X - traced.X, end.Y - traced.Y, end.Z - traced.Z);
        // The arc is a fraction of the extended trace, whose length is behind plus step. For
        // example, with behind 100, step 50 and arc 0.8, 0.8 × 150 − 100 = 20 units past the
        // origin.
        double limit = behind + step;
        double firstArc = double.PositiveInfinity;
        bool firstEntry = false;
        double inSegment = double.PositiveInfinity;
        bool bestEntry = false;
        int best = -1;
        Vector3d geometric = default;
        ReadOnlySpan<FentaTec.Formats.World.MefCollisionFace> faces = mesh.Faces;
        for (int index = 0; index < faces.Length; index++)
        {
            FentaTec.Formats.World.MefCollisionFace face = faces[index];
            Vector3d a = world[face.I0];
            Vector3d b = world[face.I1];
            Vector3d c = world[face.I2];
            if (!Game.World.RayTriangle.Intersect(traced, tracedDelta, a, b, c, out double arc))
            {
                continue;
            }

            Vector3d normal = Game.World.RayTriangle.Normal(a, b, c);
            // A face counts as an entry when its normal points along the trace. The first face met
            // on the extended trace sets the reference for entry or exit.
            bool entry = (normal.X * tracedDelta.X) + (normal.Y * tracedDelta.Y) + (normal.Z * tracedDelta.Z) > 0.0;
            if (arc < firstArc)
            {
                firstArc = arc;
                firstEntry = entry;
            }

            double segment = (arc * limit) - behind;
            // Crossings behind the real origin only inform firstEntry. Only those at or past the
            // origin can be chosen, and on a tie the earlier face wins.
            if (segment < 0.0 || segment >= inSegment)
            {
                continue;
            }

            inSegment = segment;
            bestEntry = entry;
            best = index;
            // The stored normal is flipped for entry faces so that it points against the trace.
            geometric = entry ? new Vector3d(-normal.X, -normal.Y, -normal.Z) : normal;
        }

        if (best < 0)
        {
            return false;
        }

        FentaTec.Formats.World.MefCollisionFace hitFace = faces[best];
        int firstBone = mesh.VertexBones[hitFace.I0];
        int secondBone = mesh.VertexBones[hitFace.I1];
        double length = Math.Sqrt((geometric.X * geometric.X) + (geometric.Y * geometric.Y) + (geometric.Z * geometric.Z));
        Vector3d contact = new(origin.X + (scale.X * inSegment), origin.Y + (scale.Y * inSegment), origin.Z + (scale.Z * inSegment));
        double distance = inSegment;
        // The bone is the one shared by the second and third vertices when those two agree and
        // differ from the first. In every other case the first vertex's bone is used.
        int bone = secondBone != firstBone && secondBone == mesh.VertexBones[hitFace.I2] ? secondBone : firstBone;
        int material = mesh.GlobalMaterial(hitFace.Material);
        // The hit is an exit when its orientation differs from the first surface the extended
        // trace met.
        bool isExit = bestEntry != firstEntry;
        // A degenerate face with a zero-length normal reports the default normal.
        Vector3f normal2 = length > 0.0
            ? new Vector3f((float)(geometric.X / length), (float)(geometric.Y / length), (float)(geometric.Z / length))
            : default;
        crossing = new MeshCrossing(contact, distance, bone, material, isExit, normal2);
        return true;
    }

    /// <summary>
    /// Every body crossing of the segment with the skinned body, nearest first, for the tick's
    /// penetration report: entries and exits alternate, so consecutive pairs are the segments
    /// inside the body. Counting only entries would report the overlap depth wrongly whenever
    /// motion has already carried the projectile through one boundary.
    /// </summary>
    public static IReadOnlyList<HumanBodyCrossing> CastMeshCrossings(
        Vector3d origin,
        Vector3d end,
        Vector3d feet,
        Vector3f facing,
        FentaTec.Formats.World.MefCollisionMesh mesh,
        FentaTec.Formats.Animation.BonePose pose,
        double rootHeight)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(pose);
        int count = mesh.Vertices.Count;
        if (count == 0 || mesh.Faces.Length == 0)
        {
            return [];
        }

        Vector3d root = new(feet.X, feet.Y, feet.Z + rootHeight);
        Span<Vector3d> world = Scratch(count);
        for (int index = 0; index < count; index++)
        {
            int bone = mesh.VertexBones[index];
            if ((uint)bone >= (uint)pose.BoneCount)
            {
                bone = 0;
            }

            Vector3f p = mesh.Vertices[index];
            Matrix3f r = pose.Rotations[bone];
            Vector3f t = pose.Positions[bone];
            world[index] = new Vector3d(
                root.X + (r.M11 * p.X) + (r.M12 * p.Y) + (r.M13 * p.Z) + t.X,
                root.Y + (r.M21 * p.X) + (r.M22 * p.Y) + (r.M23 * p.Z) + t.Y,
                root.Z + (r.M31 * p.X) + (r.M32 * p.Y) + (r.M33 * p.Z) + t.Z);
        }

        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        double length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // Here the arc is the parameter along the unextended segment itself, so the contact is
        // origin + direction × arc and the distance is arc × length.
        List<(double ArcLength, double Normal, int Bone, int Material)> crossings = [];
        foreach (FentaTec.Formats.World.MefCollisionFace face in mesh.Faces)
        {
            Vector3d a = world[face.I0];
            Vector3d b = world[face.I1];
            Vector3d c = world[face.I2];
            if (!Game.World.RayTriangle.Intersect(origin, direction, a, b, c, out double arc))
            {
                continue;
            }

            Vector3d normal = Game.World.RayTriangle.Normal(a, b, c);
            double along = (normal.X * direction.X) + (normal.Y * direction.Y) + (normal.Z * direction.Z);
            int firstBone = mesh.VertexBones[face.I0];
            int secondBone = mesh.VertexBones[face.I1];
            // This uses the same bone choice as the nearest-crossing path, so both paths agree on
            // which bone a face belongs to.
            int bone = secondBone != firstBone && secondBone == mesh.VertexBones[face.I2] ? secondBone : firstBone;
            crossings.Add((arc, along, bone, mesh.GlobalMaterial(face.Material)));
        }

        if (crossings.Count == 0)
        {
            return [];
        }

        // Sorting by parameter orders the crossings nearest first. Entry and exit are then judged
        // against the normal sign of the first surface met by a trace started outside the whole
        // body, not against any absolute outward direction.
        crossings.Sort(static (x, y) => x.ArcLength.CompareTo(y.ArcLength));
        bool firstIsEntry = crossings[0].Normal > 0.0;
        double behind = 0.0;
        foreach (Vector3d point in world)
        {
            behind = Math.Max(behind, Vector3d.Distance(point, origin));
        }

        behind += 1.0;
        Vector3d traced = new(
            origin.X - (direction.X / length * behind),
            origin.Y - (direction.Y / length * behind),
            origin.Z - (direction.Z / length * behind));
        Vector3d tracedDelta = new(origin.X - traced.X, origin.Y - traced.Y, origin.Z - traced.Z);
        double firstArc = double.PositiveInfinity;
        foreach (FentaTec.Formats.World.MefCollisionFace face in mesh.Faces)
        {
            Vector3d a = world[face.I0];
            Vector3d b = world[face.I1];
            Vector3d c = world[face.I2];
            if (!Game.World.RayTriangle.Intersect(traced, tracedDelta, a, b, c, out double arc) || arc >= firstArc)
            {
                continue;
            }

            Vector3d normal = Game.World.RayTriangle.Normal(a, b, c);
            firstArc = arc;
            firstIsEntry = (normal.X * direction.X) + (normal.Y * direction.Y) + (normal.Z * direction.Z) > 0.0;
        }
        HumanBodyCrossing[] result = new HumanBodyCrossing[crossings.Count];
        for (int index = 0; index < crossings.Count; index++)
        {
            (double parameter, double normal, int bone, int material) = crossings[index];
            Vector3d contact = new(
                origin.X + (direction.X * parameter),
                origin.Y + (direction.Y * parameter),
                origin.Z + (direction.Z * parameter));
            result[index] = new HumanBodyCrossing(
                Entering: normal > 0.0 == firstIsEntry,
                Material: material,
                Hit: Score(contact, parameter * length, bone, direction, facing, pose, root));
        }

        return result;
    }

    /// <summary>
    /// Hit record for one crossing: the bone's zone refined by the travel direction against the
    /// body's facing, or the proximity zone where the contact lies close enough to
    /// <paramref name="boneOrigin" />.
    /// </summary>
    private static HumanHit Score(
        Vector3d contact,
        double distance,
        int bone,
        Vector3d direction,
        Vector3f facing,
        FentaTec.Formats.Animation.BonePose pose,
        Vector3d boneOrigin)
    {
        Vector3f travel = new Vector3f((float)-direction.X, (float)-direction.Y, (float)-direction.Z)
            .NormalizedOr(Vector3f.UnitY, 0f);
        Vector3f forward = facing.NormalizedOr(Vector3f.UnitY, 0f);
        float approachX = (travel.X * forward.X) + (travel.Y * forward.Y);
        float approachY = (travel.X * -forward.Y) + (travel.Y * forward.X);
        int zone = HumanDamage.RefineByDirection(HumanDamage.ZoneOfBone(bone), approachX, approachY);
        // The proximity distance is taken from the contact to the bone origin passed in, which is
        // the raised root in the crossing report.
        if (pose.BoneCount > 4)
        {
            Vector3d chain = boneOrigin;
            if (HumanDamage.TakesProximityZone(
                (float)Vector3d.Distance(contact, chain),
                approachX))
            {
                zone = 15;
            }
        }

        return new HumanHit(contact, distance, zone, approachX, approachY, bone, -1, false, default);
    }

    /// <summary>
    /// Skinned body crossing with two poses blended. Each collision vertex is skinned with its own
    /// bone in <paramref name="currentPose" /> and in <paramref name="previousPose" />, moved toward
    /// the previous pose by <paramref name="previousShare" /> (clamped to <c>[0, 1]</c>), rotated by
    /// the transpose of <paramref name="orientation" /> and placed at <paramref name="root" />.
    /// </summary>
    public static bool TryCastMeshBlended(
        Vector3d origin,
        Vector3d end,
        Vector3d root,
        Vector3f facing,
        FentaTec.Formats.World.MefCollisionMesh mesh,
        FentaTec.Formats.Animation.BonePose currentPose,
        FentaTec.Formats.Animation.BonePose previousPose,
        Matrix3f orientation,
        float previousShare,
        out HumanHit hit)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(currentPose);
        ArgumentNullException.ThrowIfNull(previousPose);
        hit = default;

        int count = mesh.Vertices.Count;
        if (count == 0 || mesh.Faces.Length == 0)
        {
            return false;
        }

        // A share of 0 keeps the current pose and a share of 1 uses the previous pose. Values
        // outside that range are clamped so the blend never extrapolates.
        float share = Math.Clamp(previousShare, 0f, 1f);
        Span<Vector3d> world = Scratch(count);
        for (int index = 0; index < count; index++)
        {
            Vector3f local = SkinCollisionVertex(mesh, index, currentPose);
            Vector3f old = SkinCollisionVertex(mesh, index, previousPose);
            Vector3f blended = new(
                local.X + (share * (old.X - local.X)),
                local.Y + (share * (old.Y - local.Y)),
                local.Z + (share * (old.Z - local.Z)));
            // The blended model-space point is rotated by the transpose of the orientation and
            // then offset by the root. Root height is not added here, unlike the other mesh paths.
            Vector3f rotated = orientation.Transposed().Transform(blended);
            world[index] = new Vector3d(
                root.X + rotated.X,
                root.Y + rotated.Y,
                root.Z + rotated.Z);
        }

        if (!NearestCrossing(origin, end, world, mesh, out MeshCrossing crossing))
        {
            return false;
        }

        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        Vector3d contact = crossing.Contact;
        int bone = crossing.Bone;
        Vector3f travel = new Vector3f((float)-direction.X, (float)-direction.Y, (float)-direction.Z)
            .NormalizedOr(Vector3f.UnitY, 0f);
        Vector3f forward = facing.NormalizedOr(Vector3f.UnitY, 0f);
        float approachX = (travel.X * forward.X) + (travel.Y * forward.Y);
        float approachY = (travel.X * -forward.Y) + (travel.Y * forward.X);
        int zone = HumanDamage.RefineByDirection(HumanDamage.ZoneOfBone(bone), approachX, approachY);
        // The proximity zone needs both poses to have more than four bones.
        if (currentPose.BoneCount > 4
            && previousPose.BoneCount > 4)
        {
            Vector3d chain = root;
            if (HumanDamage.TakesProximityZone(
                (float)Vector3d.Distance(contact, chain),
                approachX))
            {
                zone = 15;
            }
        }

        hit = new HumanHit(
            contact,
            crossing.Distance,
            zone,
            approachX,
            approachY,
            bone,
            crossing.Material,
            crossing.IsExit,
            crossing.Normal);
        return true;
    }

    private readonly record struct MeshCrossing(
        Vector3d Contact,
        double Distance,
        int Bone,
        int Material,
        bool IsExit,
        Vector3f Normal);

    /// <summary>
    /// Model-space vertex of the collision mesh with its own bone skinned by
    /// <paramref name="pose" />; bones out of the pose's range skin with bone zero.
    /// </summary>
    private static Vector3f SkinCollisionVertex(
        FentaTec.Formats.World.MefCollisionMesh mesh,
        int vertex,
        FentaTec.Formats.Animation.BonePose pose)
    {
        int bone = mesh.VertexBones[vertex];
        if ((uint)bone >= (uint)pose.BoneCount)
        {
            bone = 0;
        }

        Vector3f p = mesh.Vertices[vertex];
        Matrix3f r = pose.Rotations[bone];
        Vector3f t = pose.Positions[bone];
        return new Vector3f(
            (r.M11 * p.X) + (r.M12 * p.Y) + (r.M13 * p.Z) + t.X,
            (r.M21 * p.X) + (r.M22 * p.Y) + (r.M23 * p.Z) + t.Y,
            (r.M31 * p.X) + (r.M32 * p.Y) + (r.M33 * p.Z) + t.Z);
    }

    /// <summary>
    /// The body-part bone nearest the segment — the first of equals, since only a strictly smaller
    /// distance replaces the best — or <c>-1</c> where no bone names a body part.
    /// A bone with children is measured along its spans to each child, a leaf bone by its own origin.
    /// </summary>
    public static int NearestBone(
        Vector3d origin,
        Vector3d direction,
        Vector3d position,
        FentaTec.Formats.Animation.BonePose pose)
    {
        ArgumentNullException.ThrowIfNull(pose);

        int best = -1;
        double bestDistance = double.PositiveInfinity;
        for (int index = 0; index < pose.BoneCount; index++)
        {
            if (HumanDamage.BodyPartOfBone(index) < 0)
            {
                continue;
            }

            Vector3d start = World(position, pose.Positions[index]);
            double distance = double.PositiveInfinity;
            // Any stays true for a leaf bone, which is then measured by its own origin. Only bones
            // with a higher index and this bone as parent count as children.
            bool any = true;
            for (int next = index + 1; next < pose.BoneCount; next++)
            {
                // A child index beyond the parent table is skipped, so a pose with a short parent
                // table treats those bones as having no parent.
                if (next >= pose.Parents.Length || pose.Parents[next] != index)
                {
                    continue;
                }

                any = false;
                double against = SegmentToSegment(
                    origin,
                    direction,
                    start,
                    World(position, pose.Positions[next]));
                if (against < distance)
                {
                    distance = against;
                }
            }

            if (any)
            {
                distance = DistanceToSegment(origin, direction, start);
            }

            // Only a strictly smaller distance replaces the best, so among equal distances the
            // lowest bone index wins.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }

        return best;
    }

    private static Vector3d World(Vector3d position, Vector3f local)
        => new(position.X + local.X, position.Y + local.Y, position.Z + local.Z);

    /// <summary>
    /// Closest approach between the shot's segment and the bone span from <paramref name="a" /> to
    /// <paramref name="b" />, measured at nine evenly spaced points along the span.
    /// </summary>
    private static double SegmentToSegment(Vector3d origin, Vector3d direction, Vector3d a, Vector3d b)
    {
        double best = double.PositiveInfinity;
        for (int sample = 0; sample <= 8; sample++)
        {
            // Nine samples cover both ends of the span: 0, 0.125, and so on up to 1. The result
            // can therefore exceed the true closest distance between the two segments.
            double range = sample / 8.0;
            Vector3d point = new(
                a.X + ((b.X - a.X) * range),
                a.Y + ((b.Y - a.Y) * range),
                a.Z + ((b.Z - a.Z) * range));
            double distance = DistanceToSegment(origin, direction, point);
            if (distance < best)
            {
                best = distance;
            }
        }

        return best;
    }

    private static double DistanceToSegment(Vector3d origin, Vector3d direction, Vector3d point)
    {
        double speed = (direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z);
        double t = 0.0;
        // A zero-length shot measures from the origin alone, because t stays 0.
        if (speed > 0.0)
        {
            t = (((point.X - origin.X) * direction.X) + ((point.Y - origin.Y) * direction.Y) + ((point.Z - origin.Z) * direction.Z)) / speed;
            // Clamping keeps the closest point on the segment, so points before the start or past
            // the end measure to the nearer endpoint.
            t = Math.Clamp(t, 0.0, 1.0);
        }

        double dx = point.X - (origin.X + (direction.X * t));
        double dy = point.Y - (origin.Y + (direction.Y * t));
        double dz = point.Z - (origin.Z + (direction.Z * t));
        return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
    }

    // Segment against the vertical body cylinder: the side wall by its quadratic, the caps as a slab,
    // both clipped to the segment's [0, 1]. A start inside the cylinder yields t = 0.
    private static bool TryCylinder(Vector3d origin, Vector3d direction, Vector3d position, out double t)
    {
        // Here t is a fraction of the segment, not a distance, and it stays 0 when the start is
        // already inside. The caller turns it into a distance by multiplying by the segment
        // length.
        t = 0.0;
        double ox = origin.X - position.X;
        double oy = origin.Y - position.Y;
        // These are the side-wall quadratic terms in the horizontal plane only. Height is handled
        // separately by the cap slab below, so the vertical part of the direction is left out.
        double a = (direction.X * direction.X) + (direction.Y * direction.Y);
        double b = 2.0 * ((ox * direction.X) + (oy * direction.Y));
        double c = (ox * ox) + (oy * oy) - (BodyRadiusInUnits * BodyRadiusInUnits);

        double near = 0.0;
        double far = 1.0;
        // A purely vertical shot has no quadratic. It touches the wall only if its start column
        // lies within the radius (c <= 0), and then the whole [0, 1] range stays open.
        if (a <= 0.0)
        {
            if (c > 0.0)
            {
                return false;
            }
        }
        else
        {
            double discriminant = (b * b) - (4.0 * a * c);
            if (discriminant < 0.0)
            {
                return false;
            }

            double root = Math.Sqrt(discriminant);
            double smaller = (-b - root) / (2.0 * a);
            double larger = (-b + root) / (2.0 * a);
            // The wall interval is clipped to the segment. For example, roots at -0.3 and 0.4
            // leave [0, 0.4], so a start inside the wall gives near = 0.
            near = Math.Max(near, Math.Min(smaller, larger));
            far = Math.Min(far, Math.Max(smaller, larger));
        }

        double bottom = position.Z;
        double top = position.Z + BodyHeightInUnits;
        // A nearly level shot cannot cross a cap, so its start height alone decides whether it can
        // be within the body's height range.
        if (Math.Abs(direction.Z) < 1e-9)
        {
            if (origin.Z < bottom || origin.Z > top)
            {
                return false;
            }
        }
        else
        {
            // Slab entry and exit are taken in either order, so the test works for upward and
            // downward shots alike.
            double first = (bottom - origin.Z) / direction.Z;
            double second = (top - origin.Z) / direction.Z;
            near = Math.Max(near, Math.Min(first, second));
            far = Math.Min(far, Math.Max(first, second));
        }

        // If the wall interval and the slab interval do not overlap, the segment misses the body.
        // Otherwise near is the first point inside both.
        if (near > far)
        {
            return false;
        }

        t = near;
        return true;
    }
}
