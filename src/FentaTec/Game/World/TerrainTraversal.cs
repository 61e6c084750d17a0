using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

public readonly record struct TerrainView(Camera3D Camera, float TangentX, float TangentY,
                                          int ViewDistance, long FloorZ)
{
    /// <summary>The smallest view distance the engine issues.</summary>
    public const int MinimumViewDistance = 70;

    public const int LowViewDistance = 96;
    public const int MediumViewDistance = 129;
    public const int HighViewDistance = 163;
    public const int DefaultViewDistance = 163;
    public const long DefaultFloorZ = -536870912L;

    /// <summary>The near plane in instance units.</summary>
    public const double NearPlane = 64;

    /// <summary>The cube's circumradius over its half edge, about Sqrt(3).</summary>
    public const double CircumradiusFactor = 1.7321;

    /// <summary>The root cell's half extent, 2^30.</summary>
    public const double SlackRootExtent = 1073741824.0;

    /// <summary>Skips the frustum tests, which a panorama's projection does not bound.</summary>
    public bool Panoramic { get; init; }

    /// <summary>Derived once per view rather than once per leaf.</summary>
    public double SlackX => Slack(TangentX);

    /// <summary>Derived once per view rather than once per leaf.</summary>
    public double SlackY => Slack(TangentY);

    /// <summary>
    /// Dividing by cos(atan(t)) is the same as multiplying by Sqrt(1 + t^2), which widens the slack
    /// for wider fields of view.
    /// </summary>
    private static double Slack(float tangent) =>
        CircumradiusFactor / Math.Cos(Math.Atan2(tangent, 1.0)) * SlackRootExtent;

    /// <summary>Derives the tangents and view distance from the vertical field of view.</summary>
    public static TerrainView FromPerspective(in Camera3D camera, float verticalFieldOfView,
                                              float aspectRatio, int? viewDistance = null,
                                              long floorZ = DefaultFloorZ)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(verticalFieldOfView);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(aspectRatio);

        float tangentY = MathF.Tan(verticalFieldOfView * 0.5f);
        float tangentX = tangentY * aspectRatio;

        // With HorPlus set the horizontal tangent used for the distance is capped at the 4:3
        // value, so screens wider than 4:3 do not shorten the view distance.
        float horizontal = WidescreenLens.HorPlus
            ? MathF.Min(tangentX, tangentY * (4f / 3f))
            : tangentX;

        // An explicit distance is still raised to the minimum.
        int view = viewDistance is { } configured
            ? Math.Max(MinimumViewDistance, configured)
            : ViewDistanceFor(horizontal);

        return new TerrainView(camera, tangentX, tangentY, view, floorZ);
    }

    /// <summary>Scales the configured view distance by 1 / Sqrt(tangent) for horizontal tangents
    /// in (0, 1], never below the minimum.</summary>
    public static int ViewDistanceFor(float tangentX, int configured = DefaultViewDistance)
    {
        // Tangents outside (0, 1], including zero and NaN, leave the configured distance unscaled.
        // A tangent of 0.25 doubles 163 to 326.
        double scaled = tangentX is > 0f and <= 1f
            ? configured / Math.Sqrt(tangentX)
            : configured;
        return Math.Max(MinimumViewDistance, (int)scaled);
    }
}

/// <summary>Walks the terrain octree from the camera and collects the chunks to draw.</summary>
public static class TerrainTraversal
{
    /// <summary>The shallowest level at which a chunk is emitted.</summary>
    public const int MinimumExponent = 7;

    /// <summary>The deepest level the traversal descends to.</summary>
    public const int MaximumExponent = 16;

    /// <summary>The heightmap's exponent.</summary>
    public const int HeightmapExponent = 14;

    public const int MaximumChunks = 1 << 12;

    private readonly record struct Octant(int X, int Y, int Z)
    {
        public Vector3i World => new(X, Y, Z);
    }

    private ref struct State
    {
        public State(FentaTec.Formats.World.TerrainOctree tree, in TerrainView view,
                     List<TerrainChunk> chunks, TerrainDiscardRegion[] discards,
                     Vector3i camera, Span<Octant> octants, int maximumChunks)
        {
            (Tree, View, Chunks, Discards, Camera, MaximumChunks) =
            (tree, view, chunks, discards, camera, maximumChunks);
            Octants = octants;
        }

        public readonly FentaTec.Formats.World.TerrainOctree Tree;
        public readonly TerrainView View;
        public readonly List<TerrainChunk> Chunks;
        public readonly TerrainDiscardRegion[] Discards;
        public readonly Vector3i Camera;
        public readonly Span<Octant> Octants;
        public readonly int MaximumChunks;

        public int Dropped;
        public int Visited;
    }

    /// <summary>
    /// Walks the octree from its root for <paramref name="view"/>, filling <paramref name="chunks"/>
    /// (emptied first) with the chunks to draw, at most <paramref name="maximumChunks"/> of them.
    /// </summary>
    public static TerrainTraversalResult Collect(FentaTec.Formats.World.TerrainOctree tree, in TerrainView view,
        List<TerrainChunk> chunks, TerrainDiscardRegion[] discards, int maximumChunks = MaximumChunks)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(chunks);
        ArgumentNullException.ThrowIfNull(discards);
        chunks.Clear();

        // The eight children's centres from their parent's, at the root's scale: octant bit 0 is
        // x, bit 1 y and bit 2 z, a clear bit the low half. Descend shifts them down to each level.
        Span<Octant> octants = stackalloc Octant[8];
        for (int i = 0; i < octants.Length; i++)
        {
            octants[i] = new Octant(
                (i & 1) != 0 ? FentaTec.Formats.World.TerrainOctree.RootExtent : -FentaTec.Formats.World.TerrainOctree.RootExtent,
                (i & 2) != 0 ? FentaTec.Formats.World.TerrainOctree.RootExtent : -FentaTec.Formats.World.TerrainOctree.RootExtent,
                (i & 4) != 0 ? FentaTec.Formats.World.TerrainOctree.RootExtent : -FentaTec.Formats.World.TerrainOctree.RootExtent);
        }

        Vector3d eye = view.Camera.Position;
        var camera = new Vector3i((int)Math.Round(eye.X), (int)Math.Round(eye.Y), (int)Math.Round(eye.Z));
        var state = new State(tree, in view, chunks, discards, camera, octants, maximumChunks);
        // The root cube is centred on the world origin, so its centre lies at minus the camera
        // from the camera.
        Descend(ref state, FentaTec.Formats.World.TerrainOctree.RootIndex, TerrainOrientation.Identity, 0,
            new Vector3i(-camera.X, -camera.Y, -camera.Z), view.SlackX, view.SlackY);
        return new TerrainTraversalResult(chunks.Count, state.Dropped, state.Visited);
    }

    /// <summary>Descends each child whose cube passes the view, floor and discard tests, and
    /// emits a chunk where the descent stops.</summary>
    private static void Descend(ref State state, int index, int orientation,
                               int depth, Vector3i world, double slackX, double slackY)
    {
        state.Visited++;
        var node = state.Tree[index];
        if (node.IsLeaf)
        {
            return;
        }

        int childLevel = depth + 1;
        int halfseed = (1 << 30) >> childLevel;

        // The slack tracks the circumradius of the cube, which halves with each level, so it is
        // halved before the children are tested.
        slackX *= 0.5;
        slackY *= 0.5;

        for (int i = 0; i < 8; i++)
        {
            int slot = TerrainOrientation.ChildSlot(orientation, i);

            if (!node.HasChild(slot))
            {
                continue;
            }

            ushort address = node.Child(slot);
            // A child address beyond the node table is skipped instead of being indexed.
            if (address >= state.Tree.Count)
            {
                continue;
            }

            Octant subseries;
            {
                // Octants are indexed by draw order i, not by the remapped slot; each offset is
                // scaled down to this level by the shift.
                var octant = state.Octants[i];
                subseries = new Octant
                {
                    X = world.X + (octant.X >> childLevel),
                    Y = world.Y + (octant.Y >> childLevel),
                    Z = world.Z + (octant.Z >> childLevel),
                };
            }

            var view = state.View;
            var octant2 = subseries.World;
            var rotation = view.Camera.Orientation;
            var (projectedX, projectedY, depths) = ToView(in rotation, octant2);
            if (!view.Panoramic)
            {
                // A cube whose centre depth is not past the near plane by at least its slack lies
                // wholly behind it and is skipped.
                if (TerrainView.NearPlane - slackY >= depths)
                {
                    continue;
                }
                // The allowed lateral offset widens with depth along the frustum edge and is
                // padded by the slack so that a cube straddling the edge is kept.
                double halfHeight = depths * view.TangentX + slackX;
                if (projectedX >= halfHeight || projectedX <= -halfHeight)
                {
                    continue;
                }
                double halfVertical = depths * view.TangentY + slackY;
                if (projectedY >= halfVertical || projectedY <= -halfVertical)
                {
                    continue;
                }
            }

            // Culls a child only when its top face, centre plus half extent, is below the floor.
            if (state.Camera.Z + octant2.Z + halfseed < view.FloorZ)
            {
                continue;
            }

            var world2 = new Vector3d(state.Camera.X + octant2.X, state.Camera.Y + octant2.Y, state.Camera.Z + octant2.Z);
            bool inside = false;
            bool overlap = false;
            // One containing region is enough to drop the child; an overlap counts only at levels
            // shallower than the region's, and it forces descent past the view distance.
            foreach (var discard in state.Discards)
            {
                if (discard.ContainsCube(in world2, halfseed))
                {
                    inside = true;
                    break;
                }
                if (childLevel < discard.Level && discard.IntersectsCube(in world2, halfseed))
                {
                    overlap = true;
                }
            }
            if (inside)
            {
                continue;
            }

            // Chebyshev distance from the camera to the child cube's near face, shifted right by
            // 25 - childLevel so the value is counted in cells of the child's own size; >> binds
            // looser than -, so the subtraction happens first.
            int distance = Math.Max(Math.Abs(octant2.X), Math.Max(Math.Abs(octant2.Y), Math.Abs(octant2.Z)))
                            - halfseed >> 25 - childLevel;
            int subdata = TerrainOrientation.Compose(orientation, node.Orientation(slot) & 0b111);

            if (overlap || distance < view.ViewDistance)
            {
                // At the deepest level the child is emitted instead of descended into, even when
                // it is still inside the view distance or overlaps a discard region.
                if (childLevel < MaximumExponent && !state.Tree[(int)address].IsLeaf)
                {
                    Descend(ref state, address, subdata, childLevel,
                            octant2, slackX, slackY);
                    continue;
                }
            }

            // Children shallower than the minimum exponent that stop here produce no chunk.
            if (childLevel >= MinimumExponent)
            {
                // Past the cap each further chunk is counted as dropped, not added, so the list
                // never grows beyond MaximumChunks.
                if (state.Chunks.Count >= state.MaximumChunks)
                {
                    state.Dropped++;
                    continue;
                }

                state.Chunks.Add(new TerrainChunk(world2, childLevel, subdata,
                    state.Tree[(int)address].CommandOffset));
            }
        }
    }

    private static (double X, double Y, double Depth) ToView(in FentaTec.Core.Numerics.Matrix3f rotation, Vector3i offset)
    {
        double ox = offset.X;
        double oy = offset.Y;
        double oz = offset.Z;
        return
        (
            rotation.M11 * ox + rotation.M12 * oy + rotation.M13 * oz,
            rotation.M21 * ox + rotation.M22 * oy + rotation.M23 * oz,
            rotation.M31 * ox + rotation.M32 * oy + rotation.M33 * oz
        );
    }
}

/// <summary>Chunks emitted, chunks dropped at the cap, and nodes visited.</summary>
public readonly record struct TerrainTraversalResult(int Emitted, int Dropped, int Visited);
