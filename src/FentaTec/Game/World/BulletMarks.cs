using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>One accumulated bullet-hole decal.</summary>
/// <param name="Surface">What this mark lives and dies with — a task or a
/// placement; null for ownerless marks. Distinct from <see cref="Anchor"/>.</param>
/// <param name="Anchor">The placement whose frame the mark lives in, when it has one.
/// Moving or culling that placement moves every mark attached to it.</param>
/// <param name="LocalPosition">The intersection point carried back through the inverse of
/// <paramref name="Anchor"/>’s transform, in that object’s own frame.</param>
public readonly record struct BulletMark(
    Vector3d Position,
    Vector3f Normal,
    string Texture,
    float SizeInUnits,
    object? Surface = null,
    WorldPlacement? Anchor = null,
    Vector3d LocalPosition = default,
    Vector3f LocalNormal = default)
{
    /// <summary>The decal’s place and direction after the anchor object has
    /// moved to wherever it stands now. Unanchored marks are already in the
    /// frame they should be drawn in, so they come back untouched.</summary>
    public bool TryResolve(PlacementPose? poses, out Vector3d position, out Vector3f normal,
        out Matrix3f orientation)
    {
        // Both an anchor and a pose source are needed, and the pose lookup must succeed. If any is
        // missing, the mark falls back to the world position stored when it was struck.
        if (Anchor is { } anchor && poses is not null &&
            poses(anchor, out Vector3d origin, out orientation))
        {
            position = BulletMarks.ToWorld(origin, orientation, LocalPosition);
            normal = BulletMarks.ToWorld(orientation, LocalNormal);
            return true;
        }

        position = Position;
        normal = Normal;
        // Identity is returned alongside the unanchored values so callers can always use the
        // orientation.
        orientation = Matrix3f.Identity;
        return false;
    }
};

/// <summary>
/// Accumulated decal placements — the bullet-hole pass of the render, given
/// its authored bounds. Decals are small quads lifted a few millimetres off
/// the struck surface so they win the depth test without z-fighting.
/// </summary>
/// <param name="capacity">Ownerless (environment-only) marks kept. Per-holder
/// marks have their own authored bound.</param>
public sealed class BulletMarks(int capacity = BulletMarks.DefaultCapacity)
{
    public const int DefaultCapacity = 512;

    /// <summary>
    /// The pose a mark follows — the one place the translation and rotation
    /// live, handed in so this collection stays free of rendering. Left
    /// unset, anchored marks stay wherever they were struck.
    /// </summary>
    public PlacementPose? Poses { get; set; }

    /// <summary>
    /// Authored: up to <see cref="MaximumSurfaces"/> things may carry decals
    /// at once, up to <see cref="MarksPerSurface"/> shots apiece.
    /// </summary>
    public const int MaximumSurfaces = 4;
    public const int MarksPerSurface = 200;

    /// <summary>Two marks closer than this, wound in the same way round, are
    /// one wound. The bound is overlap times 1.5.</summary>
    public const float OverlapFactor = 1.5f;

    /// <summary>The threshold on the normals’ plain dot product. It is
    /// cos(25.84 degrees), so despite its looseness it is a facing test.</summary>
    public const float OverlapAlignment = 0.9f;

    /// <summary>The corner probes. The mark has been clipped to the surface it
    /// came to rest on: one probe per corner of the decal's square, each
    /// crossing from 12.28996 above the corner to 24.576 below it, and all four
    /// must strike.</summary>
    public const float CornerProbeLiftInUnits = 12.28996f;
    public const float CornerProbeDepthInUnits = 24.576f;
    public const string FallbackMaterial = "Concrete";

    /// <summary>
    /// Compared with ordinal case only, and only for attached placements.
    /// </summary>
    private const string RotorMagicType = "TASKTYPE_ROTOR";

    // How many ownerless marks are kept.
    private readonly int _unownedCapacity = capacity <= 0
        ? throw new ArgumentOutOfRangeException(nameof(capacity))
        : capacity;
    /// <summary>
    /// Insertion order is age order: index 0 is the oldest mark, which the eviction paths rely on.
    /// </summary>
    private readonly List<BulletMark> _marks = [];
    /// <summary>
    /// Touched is a stamp from _clock, so the smallest value marks the least recently struck
    /// surface.
    /// </summary>
    private readonly List<(object Key, long Touched)> _surfaces = [];
    private long _clock;

    public IReadOnlyList<BulletMark> Marks => _marks;

    /// <summary>Marks ever accepted, for the audit.</summary>
    public int TotalAdded { get; private set; }

    /// <summary>How many things currently carry decals — bounded by
    /// <see cref="MaximumSurfaces"/>.</summary>
    public int SurfaceCount => _surfaces.Count;

    public void Clear()
    {
        _marks.Clear();
        _surfaces.Clear();
        // _clock is not reset, so later stamps stay larger than any taken before.
        TotalAdded = 0;
    }

    /// <summary>
    /// A surface going away – SALVAGE disposing of a body, a placement
    /// culled, a task ending. Its marks go with it and its allowance frees;
    /// otherwise the four-surface ceiling only ever climbs.
    /// </summary>
    public void Forget(object surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _marks.RemoveAll(mark => mark.Surface == surface);
        // Marks and the surface slot are both removed, so the surface's share of the four slots is
        // freed.
        _surfaces.RemoveAll(entry => ReferenceEquals(entry.Key, surface));
    }

    /// <summary>
    /// Whose decals a struck thing's are, or nothing where none are kept.
    /// Switch, Wire and the elevator floor-selector indicator are exempt
    /// outright, and the rotors of a driven object are refused before the
    /// surface is looked at at all.
    /// </summary>
    public static object? SurfaceOf(in WorldTraceHit hit)
        => hit.Kind is WorldTraceHitKind.None or WorldTraceHitKind.Terrain or WorldTraceHitKind.Human
            ? null
            : SurfaceOf(hit.Owner, hit.Placement);

    public static object? SurfaceOf(GameTask? owner, WorldPlacement? placement)
    {
        if (RefusesMarks(owner, placement))
        {
            return null;
        }

        // The body shares its owning body actor's task, so the owner is
        // right for people. A VEHICLE is not: its own task is the driver
        // or the pilot, and the craft hangs on its placement as an
        // attached object — those marks were filed under the driver, so
        // the driver going away took the craft’s damage with it. The
        // placement is the surface there; it lives exactly as long as
        // its parent, which owns the marks in turn.
        if (placement is { IsAttached: true })
        {
            // Attached placements win over the owner task, so the marks outlive the task that
            // drives them.
            return placement;
        }

        // The owner task is preferred, and the placement is used only when there is no owner.
        return (object?)owner ?? placement;
    }

    /// <summary>The things exempt outright – keyed by task type, as the
    /// scene reaches its game tasks through their type names.</summary>
    private static readonly HashSet<string> RefusingTypes = ["Switch", "Wire", "ElevatorFloorIndicator"];

    public static bool RefusesMarks(GameTask? owner, WorldPlacement? placement)
    {
        if (placement is { IsAttached: true })
        {
            // For attached placements the type-name exemptions are not consulted, only the rotor
            // checks.
            return placement.IsRotor
                || string.Equals(placement.MagicTaskTypeName, RotorMagicType, StringComparison.Ordinal);
        }

        return placement?.IsRotor == true
            || (owner is not null && RefusingTypes.Contains(owner.Type.Name));
    }

    /// <summary>
    /// Places the hit's decal from the material's effect: the exit effect for
    /// an exit crossing, the entry effect otherwise. Materials that record no
    /// impacts take marks only on an exit crossing. Returns false when nothing
    /// was placed.
    /// </summary>
    public bool TryAdd(in WorldRayHit hit, object? surface, GameMaterialRegistry materials,
        bool isEntry = true, bool exitCrossing = false, WorldRayCast? probe = null,
        WorldPlacement? placement = null)
    {
        ArgumentNullException.ThrowIfNull(materials);
        // A material missing from the registry falls back to the material named by
        // FallbackMaterial. If that is also absent, nothing is placed.
        if (surface is null || !TryResolve(in hit, materials, out GameMaterial material))
        {
            return false;
        }

        // An exit crossing ignores RecordsImpacts, so exits still mark materials that record no
        // impacts.
        if (!exitCrossing && !material.RecordsImpacts)
        {
            return false;
        }

        GunShotEffect effect = exitCrossing ? material.Exit : material.Entry;
        string texture = effect.TextureFor(isEntry);
        // Written as a negated comparison so a NaN size is refused along with zero and negatives.
        if (string.IsNullOrEmpty(texture) || !(effect.SizeInUnits > 0f))
        {
            return false;
        }

        // The corner probes run only when a probe is handed in.
        if (probe is not null &&
            !CornersRest(hit.Position, hit.Normal, effect.SizeInUnits, probe))
        {
            return false;
        }

        // The stored position is lifted off the surface, but the corner probes above used the
        // unlifted hit point.
        return Add(Anchored(new BulletMark(Lift(in hit), hit.Normal, texture,
            effect.SizeInUnits, surface, null!, default, default), placement));
    }

    /// <summary>
    /// Direct placement for callers that already hold a position, normal and
    /// texture.
    /// </summary>
    public bool AddMark(Vector3d position, Vector3f normal, string texture,
        float sizeInUnits, object? surface = null, WorldPlacement? placement = null)
    {
        if (string.IsNullOrEmpty(texture))
        {
            return false;
        }

        return Add(Anchored(new BulletMark(position, normal, texture, sizeInUnits,
            surface, null!, default, default), placement));
    }

    /// <summary>
    /// The corner probes: four rays across the decal's extent from 12.28996
    /// above to 24.576 below the corner, all of which must strike.
    /// </summary>
    public static bool CornersRest(
        Vector3d position, Vector3f normal, float halfWidth, WorldRayCast probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        Vector3f n = normal.NormalizedOr(new Vector3f(0f, 0f, 1f));
        // The helper axis switches to X when the normal is within about 26 degrees of the Z axis,
        // which keeps the cross product from collapsing.
        Vector3f t = Vector3f.Cross(
            MathF.Abs(n.Z) < 0.9f ? new Vector3f(0f, 0f, 1f) : new Vector3f(1f, 0f, 0f),
            n).NormalizedOr(new Vector3f(0f, 0f, 1f));
        Vector3f b = Vector3f.Cross(n, t).NormalizedOr(new Vector3f(0f, 0f, 1f));

        // The corner bits pick the signs: bit 0 sets u and bit 1 sets v, covering all four of (±h,
        // ±h).
        for (int corner = 0; corner < 4; corner++)
        {
            float u = (corner & 1) == 0 ? halfWidth : -halfWidth;
            float v = (corner & 2) == 0 ? halfWidth : -halfWidth;
            Vector3d over = new(
                position.X + t.X * u + b.X * v + n.X * CornerProbeLiftInUnits,
                position.Y + t.Y * u + b.Y * v + n.Y * CornerProbeLiftInUnits,
                position.Z + t.Z * u + b.Z * v + n.Z * CornerProbeLiftInUnits);
            // Each ray ends 24.576 - 12.28996 = 12.28604 units below the surface plane, so a
            // slight dip still counts as a strike.
            Vector3d under = new(
                over.X - n.X * CornerProbeDepthInUnits,
                over.Y - n.Y * CornerProbeDepthInUnits,
                over.Z - n.Z * CornerProbeDepthInUnits);
            if (!probe(over, under, out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The two-way capacity. A mark within 1.5x an existing mark's size on the
    /// same surface, wound the same way round (normals' dot above 0.9), is
    /// refused. A new surface on a four-surface-full pool clears the least
    /// recently struck surface first; a surface already at 200 marks drops its
    /// own oldest mark. Ownerless marks share one list bounded by the capacity.
    /// </summary>
    private bool Add(BulletMark mark)
    {
        object? key = mark.Surface;
        if (key is null)
        {
            // The flat mode: one shared list, bounded by capacity.
            if (_marks.Count(m => m.Surface is null) >= _unownedCapacity)
            {
                _marks.RemoveAt(_marks.FindIndex(m => m.Surface is null));
            }
            _marks.Add(mark);
            TotalAdded++;
            return true;
        }

        int kept = 0;
        int oldest = -1;
        // Marks of every other surface are skipped. Only same-surface marks count toward kept and
        // the overlap test.
        for (int i = 0; i < _marks.Count; i++)
        {
            BulletMark existing = _marks[i];
            if (!ReferenceEquals(existing.Surface, key))
            {
                continue;
            }
            kept++;
            if (oldest < 0)
            {
                oldest = i;
            }
            // Compared in the same object's frame when both are anchored to
            // it, world frames otherwise.
            bool sameFrame = existing.Anchor is not null
                && ReferenceEquals(existing.Anchor, mark.Anchor);
            Vector3d around = sameFrame ? existing.LocalPosition : existing.Position;
            Vector3d fallingInto = sameFrame ? mark.LocalPosition : mark.Position;
            double merge = existing.SizeInUnits * OverlapFactor;
            double dx = around.X - fallingInto.X;
            double dy = around.Y - fallingInto.Y;
            double dz = around.Z - fallingInto.Z;
            // Squared distances avoid a square root. For an existing size of 10, the merge radius
            // is 15, so any new mark within 225 squared units is tested for alignment.
            if (merge * merge > dx * dx + dy * dy + dz * dz)
            {
                Vector3f before = (sameFrame ? existing.LocalNormal : existing.Normal)
                    .NormalizedOr(new Vector3f(0f, 0f, 1f));
                Vector3f newNormal = (sameFrame ? mark.LocalNormal : mark.Normal)
                    .NormalizedOr(new Vector3f(0f, 0f, 1f));
                // Opposite faces that are close together, such as both sides of a thin wall, have
                // a dot product far below 0.9 and so are not merged.
                if (Vector3f.Dot(before, newNormal) > OverlapAlignment)
                {
                    return false;
                }
            }
        }

        int slot = _surfaces.FindIndex(entry => ReferenceEquals(entry.Key, key));
        if (slot < 0)
        {
            // Full: the least recently struck surface is forgotten wholesale before the new one is
            // added.
            if (_surfaces.Count >= MaximumSurfaces)
            {
                // Total count unchanged: the oldest surface's marks are cleared.
                int oldestSurface = 0;
                for (int i = 1; i < _surfaces.Count; i++)
                {
                    if (_surfaces[i].Touched < _surfaces[oldestSurface].Touched)
                    {
                        oldestSurface = i;
                    }
                }
                // Forget removes entries from _marks, so the kept and oldest values from the scan
                // above are stale from here on. They are only used in the else branch.
                Forget(_surfaces[oldestSurface].Key);
            }
            _surfaces.Add((key, 0));
            slot = _surfaces.Count - 1;
        }
        else if (kept >= MarksPerSurface && oldest >= 0)
        {
            _marks.RemoveAt(oldest);
        }

        // Each accepted hit refreshes the surface's stamp, so a surface being struck often is not
        // the one evicted.
        _surfaces[slot] = (key, ++_clock);
        _marks.Add(mark);
        TotalAdded++;
        return true;
    }

    /// <summary>
    /// A hit point in world coordinates: the run stores it against its origin
    /// in metres, orientation relative, 4096 units a metre.
    /// </summary>
    public static Vector3d ToWorld(Vector3d originMetres, Matrix3f orientation, Vector3d local)
        => originMetres * 4096d
           + orientation.Transposed().Transform(local);

    /// <inheritdoc cref="ToWorld(Vector3d, Matrix3f, Vector3d)"/>
    public static Vector3f ToWorld(Matrix3f orientation, Vector3f local)
        => orientation.Transposed().Transform(local);

    /// <summary>
    /// Stamped with the placement its surface is, expressed in that
    /// object's frame, so the mark can be seen moving later. A mark whose
    /// surface is not a placement, or that has none, is kept as struck.
    /// </summary>
    private BulletMark Anchored(BulletMark mark, WorldPlacement? placement)
    {
        // A surface that is itself a placement wins over the separately passed placement.
        WorldPlacement? anchor = mark.Surface as WorldPlacement ?? placement;
        if (mark.Surface is null || anchor is null ||
            Poses is not { } poses || !poses(anchor, out Vector3d origin,
                out Matrix3f orientation))
        {
            return mark;
        }

        // Inverse of ToWorld: the origin is scaled to units before subtracting, then the point is
        // rotated into the object's frame.
        Vector3d local = orientation.Transform(
            mark.Position - origin * 4096d);
        return mark with
        {
            Anchor = anchor,
            LocalPosition = local,
            LocalNormal = orientation.Transform(mark.Normal),
        };
    }

    /// <summary>
    /// The offset along the struck face’s normal, so the decal wins the depth
    /// test over the surface it lies on. 20.48 units is five millimetres at
    /// 4096 units a metre.
    /// </summary>
    private static Vector3d Lift(in WorldRayHit hit)
        => new(
            hit.Position.X + hit.Normal.X * 20.48f,
            hit.Position.Y + hit.Normal.Y * 20.48f,
            hit.Position.Z + hit.Normal.Z * 20.48f);

    private static bool TryResolve(in WorldRayHit hit, GameMaterialRegistry materials,
        out GameMaterial material)
        => materials.TryGet(hit.Material, out material)
            || materials.TryGetByName(FallbackMaterial, out material);
}
