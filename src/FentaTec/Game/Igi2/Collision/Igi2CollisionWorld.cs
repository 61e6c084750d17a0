/*
 * Holds the collision sets for IGI 2: rigid objects, bone colliders, water bodies, spline
 * segments, forest colliders, extra line colliders and an optional terrain collider. It answers
 * line traces, straight-down height probes (NextZ) and line-of-sight queries against these sets,
 * filtered by group bitmasks. Build walks a scene's static placements, turning spline sweeps into
 * segments and each model's attachment tree into rigid objects, then adds camera lenses, terrain
 * and forest stands. TraceObjects is the shared core: it pads a box around every line and hands
 * each overlapping collider the trace, and terrain is tested only afterwards. Repose relies on
 * receiving solids in the same depth-first order that Build's walk created them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;
using GlobalMath = System.Math;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>IGI 2's probe world.</summary>
public sealed partial class Igi2CollisionWorld: IIgi2CollisionQuery, IIgi2SightQuery, IHostCollisionWorld, ICollisionWorld
{
    /// <summary>Boot filters.</summary>
    public const uint TerrainGroup = 0x80000000;
    /// <summary>
    /// Every group test ORs this bit into the collider's own group, so a query mask containing it
    /// matches every collider whatever its group.
    /// </summary>
    public const uint EveryTypeGroup = 0x20000000;
    /// <summary>Characters occupy the first lane, forests the second.</summary>
    public const uint HumanGroup = 1u;
    public const uint ForestGroup = 2u;
    public const uint SplineGroup = 0x10000000;
    /// <summary>Trace bounds grow by this much up and down.</summary>
    const double WalkBoxDepth = 0x4003;
    const double BoxWidth = 2.0;
    /// <summary>Attachment walks stop at this depth.</summary>
    const int MaxAttachmentDepth = 16;
    const string LensType = "SCamera";
    public const string GlassType = "Glass";
    /// <summary>
    /// Order matters: Repose matches solids by position in the walk, and SolidsOf returns them in
    /// this list's order.
    /// </summary>
    private readonly List<Igi2RigidObject> _objects;
    private readonly List<Igi2BoneCollider> _bodies;
    private readonly List<Igi2WaterBody> _waters;
    private readonly Igi2SplineSegment[] _segments;
    private readonly Igi2ForestCollider[] _forests;
    private readonly List<IWorldLineCollider> _others = new();
    /// <summary>
    /// Null when Build finds no ground; every use below checks for null first.
    /// </summary>
    private readonly IWorldGroundCollider _terrain;
    const int TraceSkipLimit = 16;
    const double TraceSkipUnits = 1.0;

    /// <summary>
    /// Only objects is required; missing forests or segments become empty arrays, and terrain may
    /// be null. The arguments are copied into new collections, so later changes to the caller's
    /// sequences are not seen.
    /// </summary>
    public Igi2CollisionWorld(IEnumerable<Igi2RigidObject> objects, IWorldGroundCollider terrain,
        IEnumerable<Igi2ForestCollider> forests = null, IEnumerable<Igi2SplineSegment> segments = null)
    {
        _bodies = new List<Igi2BoneCollider>();
        _waters = new List<Igi2WaterBody>();
        ArgumentNullException.ThrowIfNull(objects);
        _objects = objects.ToList();
        _segments = segments == null ? Array.Empty<Igi2SplineSegment>() : segments.ToArray();
        _forests = forests == null ? Array.Empty<Igi2ForestCollider>() : forests.ToArray();
        _terrain = terrain;
    }

    public IReadOnlyList<Igi2RigidObject> Objects => _objects;
    public IReadOnlyList<Igi2SplineSegment> Segments => _segments;
    public IReadOnlyList<Igi2ForestCollider> Forests => _forests;

    public void AddObject(Igi2RigidObject solid)
    {
        ArgumentNullException.ThrowIfNull(solid);
        _objects.Add(solid);
    }

    /// <summary>
    /// List.Remove drops only the first reference-equal entry and does nothing when the object is
    /// absent.
    /// </summary>
    public void RemoveObject(Igi2RigidObject solid) => _objects.Remove(solid);

    public IReadOnlyList<Igi2BoneCollider> Bodies => _bodies;

    public void AddBody(Igi2BoneCollider body)
    {
        ArgumentNullException.ThrowIfNull(body);
        _bodies.Add(body);
    }

    public void RemoveBody(Igi2BoneCollider body) => _bodies.Remove(body);

    public void AddCollider(IWorldLineCollider collider)
    {
        ArgumentNullException.ThrowIfNull(collider);
        _others.Add(collider);
    }

    public void RemoveCollider(IWorldLineCollider collider) => _others.Remove(collider);

    public IReadOnlyList<IWorldLineCollider> OtherColliders => _others;

    public IReadOnlyList<Igi2WaterBody> Waters => _waters;

    public void AddWater(Igi2WaterBody water)
    {
        ArgumentNullException.ThrowIfNull(water);
        _waters.Add(water);
    }

    /// <summary>The heightfield's SetFloor slot.</summary>
    public IWorldGroundCollider Terrain => _terrain;

    /// <summary>Query-only heightfield facts.</summary>
    public IGroundHeightField Ground { get; set; }

    /// <summary>
    /// A single-line trace against terrain and every group. A hit with no material reports 0, and
    /// both flags are false here, whereas Trace sets the second one when terrain was struck.
    /// </summary>
    public bool Cast(Vector3d origin, Vector3d target, out WorldRayHit hit)
    {
        var trace = new WorldLineTrace(1);
        trace.Starts[0] = origin;
        trace.Ends[0] = target;
        TraceLines(trace, TerrainGroup | EveryTypeGroup);
        var met = trace.Intersections[0];
        if (!met.IsHit)
        {
            hit = default;
            return false;
        }
        hit = new WorldRayHit(met.Position, met.Normal, met.Distance, met.EnterMaterial ?? 0, false, false);
        return true;
    }

    /// <summary>Bounds the rigid objects after staging.</summary>
    public static Igi2CollisionWorld Build(Igi2WorldScene scene, Func<string, MefModel> models,
        Igi2TerrainSurface ground, object terrainOwner, Igi2Forest forests = null, Igi2MagicObjTypes magic = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(terrainOwner);
        var objects = new List<Igi2RigidObject>();
        var segments = new List<Igi2SplineSegment>();
        foreach (var placement in scene.StaticPlacements)
        {
            // Spline sweeps become segments rather than rigid objects; a sweep whose model is
            // missing or has no collision faces is dropped.
            if (placement.Geometry is Igi2SplineSweep sweep)
            {
                var model = models(placement.Model);
                if (model == null)
                    continue;

                var meshes = Meshes(model);
                if (meshes == null)
                    continue;
                // Takes the largest NativeMarkerBound over the level-of-detail names the loader
                // can resolve, starting from 0; for example, bounds 3.5 and 5 give 5. Only
                // straight sweeps receive this value.
                var coarsest = 0f;
                foreach (var level in Igi2SplineSegment.LevelsOfDetail(placement.Model, n => models(n) != null))
                {
                    var detail = models(level);
                    if (coarsest < detail.NativeMarkerBound)
                        coarsest = detail.NativeMarkerBound;
                }
                var owner = new Igi2CollisionOwner(placement.TypeName, placement.LevelId, placement.Model, 0);
                var built = sweep.IsLinear
                    ? Igi2SplineSegment.Straight(owner, sweep.Start, sweep.Stop, sweep.IsFlipped, meshes, coarsest)
                    : Igi2SplineSegment.Bent(owner, sweep, meshes);
                if (built != null)
                    segments.Add(built);
                continue;
            }
            // Placements with any other geometry kind get no collision here.
            if (placement.Geometry != null)
                continue;

            // An explicit frame matrix takes priority over the stored angles.
            var pose = placement.Frame is { } frame
                ? Igi2Pose.FromMatrix(placement.Position, frame)
                : Igi2Pose.FromAngles(placement.Position, placement.Orientation);
            // Built with the invariant culture so the key text is the same on every machine; for
            // example, model "tower" at level 12 gives "tower-12". It becomes the root chain that
            // every attachment's key extends.
            string sceneKey = string.Create(CultureInfo.InvariantCulture, $"{placement.Model}-{placement.LevelId}");
            // Each visited model in the attachment tree yields at most one rigid object, with the
            // root visited first.
            WalkKeyed(models, placement.Model, pose, 0, sceneKey, null, null, step =>
            {
                var (model, modelName, at, depth, type, key) = step;
                // Skinned models collide through their bones instead.
                if (model.BoneHierarchy != null)
                {
                    return;
                }
                var meshes = Meshes(model);
                if (meshes == null)
                {
                    return;
                }
                // GlassKey receives the walk key only when the attachment's magic type has task
                // type Glass. IsSector is set only for non-magic attachments below the root whose
                // model is a sector, under a "Building" placement.
                objects.Add(new Igi2RigidObject(new Igi2CollisionOwner(placement.TypeName, placement.LevelId,
                    modelName, depth) { GlassKey = type?.TaskType == GlassType ? key : null,
                    IsSector = type == null && depth > 0 && model.IsSector
                        && string.Equals(placement.TypeName, "Building", StringComparison.Ordinal) },
                    meshes, model.NativeMarkerBound, false)
                {
                    Position = at.Position,
                });
                // The orientation is copied element by element into the array the object already
                // owns, not replaced.
                var solid = objects[^1];
                for (int i = 0; i < solid.Orientation.Length; i++)
                    solid.Orientation[i] = at.Orientation[i];
            }, magic);

            // A camera's mounted lens collides as an object of its own.
            if (string.Equals(placement.TypeName, LensType, StringComparison.Ordinal)
                && placement.MountedModel.Length > 0)
            {
                var lens = models(placement.MountedModel);
                // A skinned or meshless lens model produces no object.
                var lensMeshes = lens == null || lens.BoneHierarchy != null ? null : Meshes(lens);
                if (lensMeshes != null && lens != null)
                {
                    // The lens sits at the anchor model's magic vertex 0.
                    Vector3f lensOffset = default;
                    var sceneFrame = WorldScene.ToOrientation(placement.Orientation);
                    Vector3d lensPosition = placement.Position;
                    // Without magic vertex 0 on the anchor model, the lens stays at the placement
                    // position. Otherwise the vertex offset is rotated by the transposed scene
                    // frame and added.
                    if (models(placement.Model)?.TryGetMagicVertex(0, out lensOffset) ?? false)
                    {
                        var delta = sceneFrame.Transposed().Transform(lensOffset);
                        lensPosition = new Vector3d(lensPosition.X + delta.X,
                            lensPosition.Y + delta.Y, lensPosition.Z + delta.Z);
                    }
                    var mounted = Igi2Pose.FromMatrix(lensPosition,
                        WorldScene.ToOrientation(placement.MountedOrientation));
                    // Depth 1 for the lens owner still lets PassesSight ignore it, because
                    // lens-type owners pass at any depth.
                    var owner = new Igi2CollisionOwner(placement.TypeName, placement.LevelId,
                        placement.MountedModel, 1);
                    var target = new Igi2RigidObject(owner, lensMeshes, lens.NativeMarkerBound, false)
                    {
                        Position = lensPosition,
                    };
                    for (int i = 0; i < target.Orientation.Length; i++)
                        target.Orientation[i] = mounted.Orientation[i];
                    objects.Add(target);
                }
            }
        }
        // An empty or absent ground surface leaves the world without terrain, so terrain bits in
        // any mask then find nothing.
        var terrain = ground == null || ground.IsEmpty ? null : new Igi2TerrainCollider(ground, terrainOwner);
        var canopies = new List<Igi2ForestCollider>();
        // Stands whose tree model cannot be loaded, or for which no collider can be built, are
        // skipped.
        foreach (var stand in forests?.Stands ?? Array.Empty<Igi2ForestStand>())
        {
            var tree = models(stand.Model);
            if (tree == null)
                continue;
            var collider = Igi2ForestCollider.Build(in stand, tree);
            if (collider != null)
                canopies.Add(collider);
        }
        return new Igi2CollisionWorld(objects, terrain, canopies, segments);
    }

    /// <summary>Native type tags and occupants match.</summary>
    public IReadOnlyList<Igi2RigidObject> SolidsOf(string typeName, int levelId)
    {
        // Matches level and type name with ordinal equality and returns a new collection in list
        // order, ready to feed Repose.
        return [.. _objects.Where(o => o.Owner is Igi2CollisionOwner owner
            && owner.LevelId == levelId && owner.TypeName == typeName)];
    }

    /// <summary>Targets receive transforms in staging order.</summary>
    public static void Repose(IReadOnlyList<Igi2RigidObject> solids,
        Func<string, MefModel> models, string modelName, Igi2Pose pose, Igi2MagicObjTypes magic = null)
    {
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(pose);
        // Index of the next solid awaiting a pose. A visit advances it only when the solid's owner
        // model name and depth match the visited model. For example, with solids [root at depth 0,
        // "B" at depth 1], a skinned child "A" that Build skipped fails the match, and "B" then
        // takes the next pose.
        int next = 0;
        WalkAttachments(models, modelName, pose, 0, (_, name, at, depth) =>
        {
            if (next >= solids.Count)
                return;
            // Attachments without a matching solid are skipped.
            if (solids[next].Owner is not Igi2CollisionOwner owner
                || owner.Model != name || owner.Depth != depth)
                return;
            var target = solids[next++];
            target.Position = at.Position;
            for (int i = 0; i < target.Orientation.Length; i++)
                target.Orientation[i] = at.Orientation[i];
        }, magic);
    }

    /// <summary>The magic collector's native iteration.</summary>
    public static IEnumerable<Igi2MagicPlacement> MagicObjects(Igi2WorldScene scene,
        Func<string, MefModel> models, Igi2MagicObjTypes magic)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(magic);
        // The local function is declared inside the loop so each recorded owner captures the
        // current placement's type and level.
        var found = new List<Igi2MagicPlacement>();
        foreach (var placement in scene.StaticPlacements)
        {
            void Collect(string modelName, Igi2Pose at, int depth)
            {
                // Depth is checked before the model is loaded, so models at the depth limit
                // contribute nothing.
                if (depth >= MaxAttachmentDepth || models(modelName) is not { } model)
                    return;
                foreach (var attachment in model.Attachments)
                {
                    var child = at.Attach(attachment);
                    // Matched tag tests before missing-model tests.
                    var type = magic.Find(attachment.Name);
                    // An attachment can be both recorded as a magic object and descended into; the
                    // two lookups are independent. The root model itself is never tested as a
                    // magic object.
                    if (type != null)
                        found.Add(new Igi2MagicPlacement(type, child,
                            new Igi2CollisionOwner(placement.TypeName, placement.LevelId, type.Model,
                                depth + 1)));
                    var nested = magic.ModelOf(attachment.Name);
                    if (nested != null)
                        Collect(nested, child, depth + 1);
                }
            }
            // Spline sweeps and every other geometry placement are skipped, as in Build.
            if (placement.Geometry != null)
                continue;
            var pose = placement.Frame is { } frame
                ? Igi2Pose.FromMatrix(placement.Position, frame)
                : Igi2Pose.FromAngles(placement.Position, placement.Orientation);
            Collect(placement.Model, pose, 0);
        }
        // The list is filled eagerly before returning, so later changes to the scene do not affect
        // it.
        return found;
    }

    /// <summary>
    /// Adapts WalkKeyed for callers that need neither the magic type nor the key; an empty root
    /// chain is passed.
    /// </summary>
    private static void WalkAttachments(Func<string, MefModel> models, string modelName,
        Igi2Pose pose, int depth, Action<MefModel, string, Igi2Pose, int> visit,
        Igi2MagicObjTypes magic = null)
    {
        WalkKeyed(models, modelName, pose, depth, string.Empty, null, null,
            step => visit(step.Model, step.ModelName, step.Pose, step.Depth), magic);
    }

    /// <summary>Walks the native prefix and ordering-key layout.</summary>
    private static void WalkKeyed(Func<string, MefModel> models, string modelName,
        Igi2Pose pose, int depth, string chain, Igi2MagicObjType type, string key,
        Action<WalkStep> visit, Igi2MagicObjTypes magic = null)
    {
        // A model name that does not resolve ends this branch without visiting it or its children.
        if (models(modelName) is not { } model)
            return;
        visit(new WalkStep(model, modelName, pose, depth, type, key));
        // The visit happens before this check, so a model at the depth limit is still reported but
        // its attachments are not.
        if (depth >= MaxAttachmentDepth)
            return;
        for (int i = 0; i < model.Attachments.Count; i++)
        {
            var attachment = model.Attachments[i];
            // With a magic table, attachment names map to model names and unmapped ones are
            // skipped; without one, the attachment name is used as the model name directly.
            var target = magic == null ? attachment.Name : magic.ModelOf(attachment.Name);
            if (target == null)
                continue;
            // The child's chain is "{model}-{index}-" plus "M-" when the parent is the root, then
            // the parent's chain, and its key is "{index}-" plus the parent's chain. For example,
            // from root chain "tower-12", attachment 2 "door" gets chain "door-2-M-tower-12" and
            // key "2-tower-12".
            string sub = i.ToString(CultureInfo.InvariantCulture);
            WalkKeyed(models, target, pose.Attach(attachment), depth + 1,
                $"{target}-{sub}-{(depth == 0 ? "M-" : string.Empty)}{chain}",
                magic?.Find(attachment.Name), sub + "-" + chain, visit, magic);
        }
    }

    /// <summary>
    /// Each line drops from its start by the matching signed distance; start and end share X and Y.
    /// </summary>
    public void NextZ(WorldLineTrace trace, ReadOnlySpan<double> distances, uint groups)
    {
        ArgumentNullException.ThrowIfNull(trace);
        if (distances.Length != trace.Count)
            throw new ArgumentException("One distance per line.", nameof(distances));
        for (int i = 0; i < trace.Count; i++)
        {
            var start = trace.Starts[i];
            // The end height is summed in x87 single precision.
            trace.Ends[i] = new Vector3d(start.X, start.Y,
                ((X87Single)distances[i] + (X87Single)start.Z).Value);
            // Clears the hit flag even for lines no collider will touch.
            trace.Intersections[i].IsHit = false;
        }
        // Object groups are probed first, as heights rather than lines; terrain runs afterwards on
        // the same trace.
        if ((groups & ~TerrainGroup) is var boxes && boxes != 0)
            TraceObjects(trace, boxes, lines: false);
        if ((groups & TerrainGroup) != 0)
            ((IWorldCollider)_terrain)?.NextZ(trace);
    }

    /// <summary>
    /// Terrain is always traced last.
    /// </summary>
    public void TraceLines(WorldLineTrace trace, uint groups)
    {
        ArgumentNullException.ThrowIfNull(trace);
        // Purely vertical traces take the height path.
        bool allVertical = true;
        for (int i = 0; i < trace.Count && allVertical; i++)
            allVertical = trace.Starts[i].X == trace.Ends[i].X && trace.Starts[i].Y == trace.Ends[i].Y;
        // A trace made only of vertical lines gets the height path. That skips Traced callbacks,
        // water, bodies and other colliders; for example, (5,5,100) to (5,5,0) is vertical.
        // TraceObjects runs even when the mask has no object groups, resetting every intersection
        // before terrain is tested.
        TraceObjects(trace, groups & ~TerrainGroup, lines: !allVertical);
        if ((groups & TerrainGroup) != 0)
            _terrain?.TraceLines(trace);
    }

    public bool LineOfSight(WorldLineOfSight sight, uint groups)
    {
        ArgumentNullException.ThrowIfNull(sight);
        uint actors = groups & ~TerrainGroup;
        // A zero-length sight, or a mask with only the terrain bit, skips every non-terrain
        // collider.
        if (actors != 0 && sight.Start != sight.End)
        {
            // Boxes enter ahead of splines, forests, then models.
            foreach (var solid in _objects)
                if (solid.IsInWorld && (actors & (solid.Group | EveryTypeGroup)) != 0
                    && !PassesSight(solid.Owner))
                    Igi2RigidLineOfSight.Meet(solid, sight);
            foreach (var segment in _segments)
                if ((actors & (segment.Group | EveryTypeGroup)) != 0)
                    Igi2SplineSegmentLineOfSight.Meet(segment, sight);
            foreach (var canopy in _forests)
                if ((actors & (canopy.Group | EveryTypeGroup)) != 0)
                    canopy.LineOfSight(sight);
            foreach (var body in _bodies)
                if ((actors & (body.Group | EveryTypeGroup)) != 0)
                    Igi2BoneLineOfSight.Meet(body, sight);
            // Other colliders are also filtered by the sight's optional Includes predicate, with
            // no predicate meaning include all.
            foreach (var other in _others)
                if ((actors & (other.Group | EveryTypeGroup)) != 0
                    && (sight.Includes?.Invoke(other.Owner) ?? true))
                    other.LineOfSight(sight);
        }
        // A still transparent sight is checked against the heightfield.
        if (sight.Transparency != 0f && (groups & TerrainGroup) != 0 && _terrain != null)
        {
            var trace = new WorldLineTrace(1);
            trace.Starts[0] = sight.Start;
            trace.Ends[0] = sight.End;
            TraceLines(trace, TerrainGroup);
            if (trace.Intersections[0].IsHit)
            {
                // A terrain hit makes the sight fully opaque.
                sight.Transparency = 0f;
                sight.IsHit = true;
            }
        }
        return sight.IsClear;
    }

    /// <summary>Owners that sight queries pass through.</summary>
    static bool PassesSight(object owner) => owner is Igi2CollisionOwner one
        && (one.Depth == 0 && SightThrough.Contains(one.TypeName)
            || string.Equals(one.TypeName, LensType, StringComparison.Ordinal));

    static readonly System.Collections.Generic.HashSet<string> SightThrough
        = new(StringComparer.Ordinal) { "GunPickup", LensType, "Wire", "EditorRigidObj",
            "EditCamera", "Origo" };

    /// <summary>Both entry points share bound growth, object-box tests, line advance, and arrays.</summary>
    private void TraceObjects(WorldLineTrace trace, uint groups, bool lines)
    {
        // The box starts from the first line's start and grows over every start and end.
        var min = trace.Starts[0];
        var max = trace.Starts[0];
        void Grow(Vector3d v)
        {
            min = new Vector3d(GlobalMath.Min(min.X, v.X), GlobalMath.Min(min.Y, v.Y), GlobalMath.Min(min.Z, v.Z));
            max = new Vector3d(GlobalMath.Max(max.X, v.X), GlobalMath.Max(max.Y, v.Y), GlobalMath.Max(max.Z, v.Z));
        }
        for (int i = 0; i < trace.Count; i++)
        {
            Grow(trace.Starts[i]);
            Grow(trace.Ends[i]);
            // Every intersection is reset to a miss placed at its line's end before any collider
            // runs.
            trace.Intersections[i].HitObject = null;
            trace.Intersections[i].IsHit = false;
            trace.Intersections[i].Position = trace.Ends[i];
        }
        // Padded by 2 units horizontally and 16387 units vertically. For example, a line from
        // (0,0,0) to (10,0,0) gives X in [-2,12], so a collider at X 13 with radius 1.5 still
        // passes because 11.5 <= 12.
        min = new Vector3d(min.X - BoxWidth, min.Y - BoxWidth, min.Z - WalkBoxDepth);
        max = new Vector3d(max.X + BoxWidth, max.Y + BoxWidth, max.Z + WalkBoxDepth);
        foreach (var object_ in _objects)
        {
            if (object_.IsInWorld && (groups & (object_.Group | EveryTypeGroup)) != 0)
            {
                var c = object_.Position;
                double r = object_.BoundingRadius;
                // Tests the cube of half-size r around the collider's centre for overlap with the
                // padded box.
                if (max.X >= c.X - r && min.X <= r + c.X && max.Y >= c.Y - r && min.Y <= r + c.Y
                    && c.Z - r <= max.Z && min.Z <= r + c.Z)
                {
                    // Rigid objects always get the height probe; the Traced callback runs only for
                    // full line traces.
                    object_.NextZ(trace);
                    if (lines) object_.Traced?.Invoke(trace);
                }
            }
        }
        foreach (var segment in _segments)
        {
            if ((groups & (segment.Group | EveryTypeGroup)) != 0)
            {
                var c = segment.Position;
                double r = segment.Radius;
                if (max.X >= c.X - r && min.X <= r + c.X && max.Y >= c.Y - r && min.Y <= r + c.Y
                    && c.Z - r <= max.Z && min.Z <= r + c.Z)
                    segment.NextZ(trace);
            }
        }
        foreach (var canopy in _forests)
        {
            if ((groups & (canopy.Group | EveryTypeGroup)) != 0)
            {
                var c = canopy.Position;
                double r = canopy.BoundingRadius;
                if (max.X >= c.X - r && min.X <= r + c.X && max.Y >= c.Y - r && min.Y <= r + c.Y
                    && c.Z - r <= max.Z && min.Z <= r + c.Z)
                {
                    if (lines) canopy.TraceLines(trace);
                    else canopy.NextZ(trace);
                }
            }
        }
        // Water is tested only on full line traces, and only when the mask holds the water bit or
        // EveryTypeGroup; each body's own group is not checked.
        if (lines && (groups & (0x40000000u | EveryTypeGroup)) != 0)
            foreach (var water in _waters)
            {
                var c = water.Position;
                double r = water.BoundingRadius;
                if (max.X >= c.X - r && min.X <= r + c.X && max.Y >= c.Y - r && min.Y <= r + c.Y
                    && c.Z - r <= max.Z && min.Z <= r + c.Z)
                    water.TraceLines(trace);
            }
        // Bodies and other colliders skip the box test and are consulted only on full line traces.
        if (lines)
        {
            foreach (var body in _bodies)
                if ((groups & (body.Group | EveryTypeGroup)) != 0)
                    body.TraceLines(trace);
            foreach (var other in _others)
                if ((groups & (other.Group | EveryTypeGroup)) != 0
                    && (trace.Includes?.Invoke(other.Owner) ?? true))
                    other.TraceLines(trace);
        }
    }

    /// <summary>Reads the model's two collision meshes; null when both are empty.</summary>
    internal static Igi2CollisionMesh[] Meshes(MefModel model)
    {
        // Slots 0 and 1 are read independently, so a result can hold a null entry when only one
        // slot has faces.
        var meshes = new Igi2CollisionMesh[2];
        bool any = false;
        for (int i = 0; i < meshes.Length; i++)
        {
            if (MefCollisionMesh.TryRead(model.Container, i, out MefCollisionMesh mesh, AssetFormatProfile.Igi2.Collision)
                && mesh != null && mesh.Faces.Length > 0)
            {
                meshes[i] = new Igi2CollisionMesh(mesh);
                any = true;
            }
        }
        return any ? meshes : null;
    }

    /// <summary>
    /// Host-interface calls always use terrain plus every group.
    /// </summary>
    void IHostCollisionWorld.TraceLines(WorldLineTrace trace) => TraceLines(trace, TerrainGroup | EveryTypeGroup);
    bool IHostCollisionWorld.LineOfSight(WorldLineOfSight sight) => LineOfSight(sight, TerrainGroup | EveryTypeGroup);

    /// <summary>
    /// Order matters: the terrain reference is checked before the type tests. Bone colliders, and
    /// line colliders carrying the human bit, count as human; anything else, including forests,
    /// water and splines, counts as a static object.
    /// </summary>
    WorldTraceHitKind KindOf(IWorldCollider collider) =>
        collider switch
        {
            null => WorldTraceHitKind.None,
            _ when ReferenceEquals(collider, _terrain) => WorldTraceHitKind.Terrain,
            Igi2BoneCollider => WorldTraceHitKind.Human,
            IWorldLineCollider line when (line.Group & HumanGroup) != 0 => WorldTraceHitKind.Human,
            _ => WorldTraceHitKind.StaticObject
        };

    /// <summary>The lane water bodies answer line traces in.</summary>
    const uint WaterGroup = 0x40000000u;

    /// <summary>
    /// One segment traced against the colliders the request's mask names: terrain, the placed
    /// objects (rigid objects, splines, forests, water), the other colliders, and the characters.
    /// The nearest hit is returned with its kind and, when a task owns the struck collider, that
    /// task.
    /// </summary>
    public bool Trace(in WorldTraceRequest request, out WorldTraceHit hit)
    {
        // Maps the request's mask to group bits. For example, Terrain plus Humans gives
        // 0x80000001. EveryTypeGroup is never set, so colliders match only on their own group
        // bits.
        const uint placed = Igi2RigidObject.RigidGroup | SplineGroup | ForestGroup | WaterGroup;
        uint groups = 0;
        if ((request.Mask & WorldTraceMask.Terrain) != 0)
            groups |= TerrainGroup;
        if ((request.Mask & WorldTraceMask.StaticObjects) != 0)
            groups |= placed;
        // Dynamic objects take every bit not used for terrain, EveryTypeGroup, humans or placed
        // colliders.
        if ((request.Mask & WorldTraceMask.DynamicObjects) != 0)
            groups |= ~(TerrainGroup | EveryTypeGroup | HumanGroup | placed);
        if ((request.Mask & WorldTraceMask.Humans) != 0)
            groups |= HumanGroup;
        var trace = new WorldLineTrace(1) { TracePortals = request.TracePortals };
        trace.Starts[0] = request.Origin;
        trace.Ends[0] = request.End;
        // Only the exact ignored owner reference is rejected, and Includes is consulted only for
        // other colliders.
        if (request.IgnoredOwner is { } ignored)
            trace.Includes = owner => !ReferenceEquals(owner, ignored);
        TraceLines(trace, groups);
        var met = trace.Intersections[0];
        if (!met.IsHit)
        {
            hit = default;
            return false;
        }
        var ray = new WorldRayHit(met.Position, met.Normal, met.Distance, met.EnterMaterial ?? 0, false,
            ReferenceEquals(met.HitObject, _terrain));
        // The owning task is the struck collider's owner when it is a GameTask, and null
        // otherwise.
        hit = WorldTraceHit.FromRayHit(in request, in ray, KindOf(met.HitObject),
            met.HitObject?.Owner as FentaTec.Engine.Tasks.GameTask);
        return true;
    }
    bool IHostCollisionWorld.Trace(in WorldTraceRequest request, out WorldTraceHit hit) => Trace(in request, out hit);

    /// <summary>
    /// One visit of the attachment walk; Type and Key are null for the root model.
    /// </summary>
    private readonly record struct WalkStep(MefModel Model, string ModelName, Igi2Pose Pose, int Depth,
        Igi2MagicObjType Type, string Key);
}
