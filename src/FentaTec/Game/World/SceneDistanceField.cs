using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The whole scene's distance field: every distinct world-mesh model, baked once, and
/// every placement of it, so a point's distance is the nearest model's. This is what
/// ambient lighting's cone tracing steps through.
///
/// Built cooperatively: geometry is loaded one model per step, the bakes are spread over
/// an <see cref="IWorkScheduler"/>, and the finished field is handed to a callback.
/// Only models whose voxels are too coarse to describe anything are left out.
/// </summary>
public sealed class SceneDistanceField
{
    private const string LogCategory = "DistanceField";

    /// <summary>Largest voxel edge a baked model may have and still be kept in the scene.</summary>
    public const float MaximumVoxelSize = 16f;

    /// <summary>
    /// The per-model baked fields.
    /// </summary>
    public IReadOnlyList<MeshDistanceField> Fields => _fields;

    /// <summary>
    /// A copy of every placement as public values -- one entry per placement, with the
    /// index of the per-model field it shares, its transform and its world bounds.
    /// </summary>
    public InstanceView[] Describe()
    {
        var descriptions = new InstanceView[_instances.Length];
        for (var index = 0; index < _instances.Length; index++)
        {
            var instance = _instances[index];
            descriptions[index] = new InstanceView(
                instance.FieldIndex,
                instance.Position,
                instance.Orientation,
                instance.BoundsMin,
                instance.BoundsMax);
        }

        return descriptions;
    }

    private readonly MeshDistanceField[] _fields;
    private readonly Instance[] _instances;

    /// <summary>
    /// The distance below which a marching ray counts as a hit: half the finest voxel
    /// among the fields, or 0.02 when there are none.
    /// </summary>
    private readonly float _surface;

    /// <summary>
    /// A pre-built, in-memory scene field -- what <see cref="Build"/> produces once it
    /// has the per-model grids. Exposed so a caller that already holds its baked
    /// grids can be traced without going through placement parsing and geometry loading.
    /// </summary>
    public static SceneDistanceField FromInstances(
        IReadOnlyList<MeshDistanceField> fields,
        IEnumerable<(int Index, Vector3d Position, Matrix3f Orientation)> instances)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(instances);

        var built = new List<Instance>();
        foreach (var (index, position, orientation) in instances)
        {
            // An index outside the fields list throws before any instance is built from it.
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, fields.Count);
            built.Add(Instance.From(fields[index], index, position, orientation));
        }

        // Both collections are copied, so later changes to the caller's list do not reach this
        // field.
        return new SceneDistanceField([.. fields], [.. built]);
    }

    private SceneDistanceField(MeshDistanceField[] fields, Instance[] instances)
    {
        _fields = fields;
        _instances = instances;
        var voxel = float.MaxValue;
        foreach (var field in fields)
        {
            voxel = MathF.Min(voxel, MathF.Min(MathF.Min(field.VoxelSize.X, field.VoxelSize.Y), field.VoxelSize.Z));
        }

        // With fields of voxel sizes 0.5, 0.25 and 1.0, the finest edge is 0.25 and the hit
        // threshold becomes 0.125. An empty scene falls back to 0.02 so the threshold is never
        // float.MaxValue times a half.
        _surface = fields.Length is 0 ? 0.02f : (voxel * 0.5f);
    }

    /// <summary>Distinct baked model fields.</summary>
    public int FieldCount => _fields.Length;

    /// <summary>Placements the field describes.</summary>
    public int InstanceCount => _instances.Length;

    /// <summary>Total voxel bytes, shared grids counted once.</summary>
    public long BytesUsed
    {
        get
        {
            long bytes = 0;
            foreach (var @field in _fields)
            {
                // VoxelCount is added as bytes, which assumes one byte per voxel; fields are
                // counted once however many placements share them.
                bytes += @field.VoxelCount;
            }

            return bytes;
        }
    }

    /// <summary>
    /// The distance from <paramref name="point"/> to the nearest placed model. Instances
    /// whose bounds are no nearer than the best distance found so far are skipped, as are
    /// fields with no range; outside a field's sampled region the distance to that region
    /// is used. Returns a large sentinel when no instance contributes.
    /// </summary>
    public float Sample(Vector3d point)
    {
        var best = float.MaxValue;
        foreach (var instance in _instances)
        {
            // Bounds distance is a lower bound on any distance the field can report, so an
            // instance whose box is no nearer than the current best cannot improve it. Instance
            // order therefore changes how much work is done, not the result.
            if (instance.DistanceToBounds(point) >= best)
            {
                continue;
            }

            var field = _fields[instance.FieldIndex];
            if (field.Range <= 0)
            {
                continue;
            }

            var local = instance.ToLocal(point);
            var outside = field.DistanceOutsideSampledRegion(local);
            // Outside the sampled region the grid has no data, so the distance to the region
            // stands in for it; it never overstates the true distance to the model.
            best = MathF.Min(best, outside > 0 ? outside : field.Sample(local));
        }

        // No instance contributed (empty scene, or every field had no range); the sentinel stays
        // finite so a caller's arithmetic on it does not overflow to infinity the way
        // float.MaxValue would.
        return best == float.MaxValue ? 8.5070587e+37f : best;
    }

    /// <summary>
    /// Describe which placement gives the nearest distance at <paramref name="point"/>:
    /// its field index, the distance it reports, its voxel size, band and bounds span.
    /// Every placement is considered, without bounds culling.
    /// </summary>
    public string Explain(Vector3d point)
    {
        var best = float.MaxValue;
        var winner = -1;
        // Unlike Sample, this loop does not cull by bounds or skip zero-range fields, so it can
        // name a placement Sample would ignore.
        for (var index = 0; index < _instances.Length; index++)
        {
            var instance = _instances[index];
            var field = _fields[instance.FieldIndex];
            var local = instance.ToLocal(point);
            var outside = field.DistanceOutsideSampledRegion(local);
            var distance = outside > 0 ? outside : field.Sample(local);
            if (distance < best)
            {
                best = distance;
                winner = index;
            }
        }

        // Only reached when there are no instances, or every distance was NaN or float.MaxValue,
        // since any finite smaller distance sets a winner.
        if (winner < 0)
        {
            return "no instance";
        }

        var best_ = _instances[winner];
        var field_ = _fields[best_.FieldIndex];
        var extent = best_.BoundsMax - best_.BoundsMin;
        var pitch = MathF.Max(field_.VoxelSize.X, MathF.Max(field_.VoxelSize.Y, field_.VoxelSize.Z));
        return string.Create(
            CultureInfo.InvariantCulture,
            $"field {best_.FieldIndex} reported {best:0.##}; voxel {pitch:0.#}, band {field_.Range:0.#}, span ({extent.X:0}, {extent.Y:0}, {extent.Z:0})");
    }

    /// <summary>
    /// March a ray through the scene. Returns the distance to the first surface found,
    /// or <c>false</c> when the ray has travelled <paramref name="maxDistance"/> without
    /// reaching one.
    ///
    /// <para>The ray must be <b>normalised</b>: the sphere-tracing step below advances
    /// by the field's own distance, which is a world-space bound only for a unit
    /// direction.</para>
    /// </summary>
    public bool TryTrace(Vector3d origin, Vector3f direction, float maxDistance, out float hitDistance)
    {
        hitDistance = 0;
        var surface = _surface;
        var traveled = 0f;

        // A step each iteration is bounded below by a minimum distance, so this
        // terminates; the cap only guards against a degenerate field (NaN distances).
        for (var step = 0; step < 256 && traveled < maxDistance; step++)
        {
            var point = new Vector3d(
                origin.X + direction.X * traveled,
                origin.Y + direction.Y * traveled,
                origin.Z + direction.Z * traveled);

            var distance = Sample(point);
            if (distance < surface)
            {
                hitDistance = traveled;
                return true;
            }

            // Never advance by less than a hundredth of the field's units, so a ray
            // never marches in place.
            traveled += MathF.Max(distance, 0.01f);
        }

        return false;
    }

    /// <summary>Gather <paramref name="placements"/> into a scene field: load each distinct
    /// model's geometry once, bake one grid per model that has any, then give every
    /// placement the shared grid. Only models with voxels too coarse to describe
    /// anything are left out of the field (they are counted and logged).</summary>
    /// <param name="logger">Optional; without one nothing is logged.</param>
    /// <param name="work">The scheduler the per-model bakes run on.</param>
    public static IEnumerable<bool> Build(
        IEnumerable<WorldPlacement> placements,
        Func<MefModel, MeshGeometry?> geometry,
        int resolution,
        IFentaTecLogger? logger,
        IWorkScheduler work,
        Action<SceneDistanceField> complete,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(complete);

        return BuildSlices(placements, geometry, resolution, logger ?? NullLogger.Instance, work, complete, cancellation);
    }

    private static IEnumerable<bool> BuildSlices(
        IEnumerable<WorldPlacement> placements,
        Func<MefModel, MeshGeometry?> geometry,
        int resolution,
        IFentaTecLogger log,
        IWorkScheduler work,
        Action<SceneDistanceField> complete,
        CancellationToken cancellation)
    {
        var fields = new List<MeshDistanceField>();
        var instances = new List<Instance>();
        var fieldByModel = new Dictionary<MefModel, int>();
        var skipped = 0;

        // The placements are materialised once because they are walked twice, once to find
        // distinct models and again after baking, and the source may not be re-enumerable.
        var placementArray = placements.ToArray();
        var models = new List<MefModel>();
        var seenModels = new Dictionary<MefModel, int>();
        foreach (var placement in placementArray)
        {
            // Models are kept in first-seen order, so field indices follow the order of first
            // placement and are stable for the same input.
            if (!seenModels.ContainsKey(placement.Model))
            {
                seenModels[placement.Model] = models.Count;
                models.Add(placement.Model);
            }
        }

        var meshes = new MeshGeometry?[models.Count];
        for (var index = 0; index < models.Count; index++)
        {
            // Cancellation is checked before each load, so a cancelled build stops without reading
            // further models and never calls complete.
            cancellation.ThrowIfCancellationRequested();

            // One bounded quantum per model: geometry may read a model from disk, so
            // it is its own step.
            meshes[index] = geometry(models[index]);

            // The yielded value carries no information here; each yield only marks the end of one
            // quantum for the caller driving the enumeration.
            yield return true;
        }

        var bakes = new MeshDistanceField?[models.Count];
        var steps = FentaTec.Core.Threading.Stepping.Range(
            work,
            models.Count,
            // One fewer than processors, leaving one for the calling quantum.
            Math.Max(1, Environment.ProcessorCount - 1),
            index =>
            {
                var mesh = meshes[index];
                // Fewer than three indices cannot form a triangle, so such meshes, and models
                // whose geometry callback returned null, get no bake and their placements are
                // skipped.
                if (mesh is not null && mesh.Indices.Length >= 3)
                {
                    bakes[index] = MeshDistanceFieldBaker.Bake(mesh.Vertices, mesh.Indices, resolution);
                }
            },
            cancellation);
        // The scheduler's steps are forwarded unchanged so the caller keeps driving the bakes one
        // quantum at a time.
        foreach (var same in steps)
        {
            yield return same;
        }

        // The bake steps may finish early on cancellation, so this check stops a partly baked set
        // from being assembled into a scene.
        cancellation.ThrowIfCancellationRequested();

        var tooCoarse = 0;
        for (var index = 0; index < models.Count; index++)
        {
            var fieldIndex = -1;
            if (bakes[index] is { } field)
            {
                var voxel = field.VoxelSize;
                // A model is dropped when its largest voxel edge exceeds MaximumVoxelSize; an edge
                // of exactly 16 is still kept.
                if (MathF.Max(voxel.X, MathF.Max(voxel.Y, voxel.Z)) <= MaximumVoxelSize)
                {
                    fieldIndex = fields.Count;
                    fields.Add(field);
                }
                else
                {
                    tooCoarse++;
                }
            }

            // Placements of a model that produced no usable grid are counted as skipped.
            fieldByModel[models[index]] = fieldIndex;
        }

        foreach (var placement in placementArray)
        {
            // Every placement's model was entered in fieldByModel above, so this lookup cannot
            // miss.
            var fieldIndex = fieldByModel[placement.Model];
            if (fieldIndex < 0)
            {
                skipped++;
                continue;
            }

            instances.Add(Instance.From(fields[fieldIndex], fieldIndex, placement.Position, placement.Orientation));
        }

        var scene = new SceneDistanceField([.. fields], [.. instances]);
        log.Information(LogCategory, $"Scene distance field: {scene.FieldCount} model(s) baked, {scene.InstanceCount} instance(s), {scene.BytesUsed / 1024} KiB{(skipped > 0 ? $", {skipped} placement(s) with no usable mesh" : string.Empty)}.");
        if (tooCoarse > 0)
        {
            log.Information(LogCategory, $"{tooCoarse} model(s) bake to voxels too coarse to describe anything and were left out.");
        }

        // Logs up to three fields with the widest range and three with the narrowest; with fewer
        // than six fields the same field can appear in both lists.
        var extremes = fields
            .OrderByDescending(f => f.Range)
            .Take(3)
            .Concat(fields.OrderBy(f => f.Range).Take(3));
        foreach (var f in extremes)
        {
            var solid = 0;
            foreach (var d in f.Distances)
            {
                // A stored distance under 128 is counted as solid, as it is in the per-field
                // percentage below.
                if (d < 128)
                {
                    solid++;
                }
            }

            log.Information(LogCategory, $"  field: range {f.Range:0.#} m, {solid * 100.0 / f.Distances.Length:0.#}% solid.");
        }

        // The callback runs only after every step has been yielded, so a caller that stops
        // enumerating early never receives a field.
        complete(scene);
    }

    /// <summary>One placement's public description: the field it shares, its position and
    /// orientation, and its bounding box in world space.</summary>
    public readonly record struct InstanceView(
        int FieldIndex, Vector3d Position, Matrix3f Orientation, Vector3d BoundsMin, Vector3d BoundsMax);

    private readonly record struct Instance(
        int FieldIndex, Vector3d Position, Matrix3f Orientation, Vector3d BoundsMin, Vector3d BoundsMax)
    {
        /// <summary>Place a field: its world bounds are the box around its transformed grid corners.</summary>
        public static Instance From(MeshDistanceField field, int fieldIndex, Vector3d position, Matrix3f orientation)
        {
            var origin = field.Origin;
            var extent = field.Extent;
            var min = new Vector3d(double.MaxValue);
            var max = new Vector3d(double.MinValue);

            // Every grid corner, transformed -- a rotated grid's AABB spans its far corner.
            for (var corner = 0; corner < 8; corner++)
            {
                var local = new Vector3f(
                    (corner & 1) is 0 ? origin.X : extent.X,
                    (corner & 2) is 0 ? origin.Y : extent.Y,
                    (corner & 4) is 0 ? origin.Z : extent.Z);
                var world = ToWorld(local, position, orientation);
                min = new Vector3d(Math.Min(min.X, world.X), Math.Min(min.Y, world.Y), Math.Min(min.Z, world.Z));
                max = new Vector3d(Math.Max(max.X, world.X), Math.Max(max.Y, world.Y), Math.Max(max.Z, world.Z));
            }

            return new Instance(fieldIndex, position, orientation, min, max);
        }

        public Vector3f ToLocal(Vector3d point)
        {
            // Subtracting in double before narrowing keeps precision for placements far from the
            // world origin; only the small local offset is cast to float.
            var relative = new Vector3d(point.X - Position.X, point.Y - Position.Y, point.Z - Position.Z);
            var local = Orientation.Transform(relative);
            return new Vector3f((float)local.X, (float)local.Y, (float)local.Z);
        }

        /// <summary>0 inside the bounds; otherwise the distance to the box.</summary>
        public float DistanceToBounds(Vector3d point)
        {
            var dx = Math.Max(Math.Max(BoundsMin.X - point.X, 0), point.X - BoundsMax.X);
            var dy = Math.Max(Math.Max(BoundsMin.Y - point.Y, 0), point.Y - BoundsMax.Y);
            var dz = Math.Max(Math.Max(BoundsMin.Z - point.Z, 0), point.Z - BoundsMax.Z);
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Rotate into world, then translate -- the placement transform's order.</summary>
        private static Vector3d ToWorld(Vector3f local, Vector3d position, Matrix3f orientation)
        {
            // Orientation maps world into local in ToLocal, so its transpose maps local back to
            // world; this holds only while Orientation is a pure rotation.
            var rotated = orientation.Transposed().Transform(new Vector3d(local.X, local.Y, local.Z));
            return new Vector3d(position.X + rotated.X, position.Y + rotated.Y, position.Z + rotated.Z);
        }
    }
}
