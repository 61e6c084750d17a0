/*
 * Estimates the baked light at a world point from the lightmaps a building's static objects were
 * baked into. Of or InMission reads the archive once and decodes each named lightmap at most once.
 * Every lit, unsuppressed placement becomes a Lit holding its vertices carried into world space
 * and a lightmap page per triangle. LightAt scales the point into mesh units, culls models by
 * bounding radius and asks each one for the nearest face straight below; the closest hit so far
 * bounds the search in later models. That face's interpolated lightmap coordinates pick a pixel
 * whose mean RGB is the light.
 */
using System.Runtime.InteropServices;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats;
using GarnoVik.Formats.Ilff;
using GarnoVik.Formats.World;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The light a building's static objects cast, read back from the luminance
/// of the object lightmaps it was baked into.
/// </summary>
/// <remarks>
/// Each lit placement's mesh is carried into the world under its own
/// orientation. The nearest lit face beneath a query point gives the lightmap
/// pixel whose luminance stands in for the light there.
/// </remarks>
public sealed class Igi1ObjectLight : IBakedLight
{
    /// <summary>
    /// How far above the query a surface may lie and still be read. The
    /// downward search starts this high.
    /// </summary>
    public const double Above = 0.5;

    /// <summary>
    /// How far below the query a model's bounds may reach and still be searched.
    /// </summary>
    public const double Below = 1.5;

    /// <summary>
    /// Each entry is one lit placement; Of never builds an instance with this list empty.
    /// </summary>
    private readonly List<Lit> _models;

    private Igi1ObjectLight(List<Lit> models)
        => _models = models;

    /// <summary>How many objects of the building carry a lightmap.</summary>
    public int Count => _models.Count;

    /// <summary>
    /// The lightmap under each textured placement, or <c>null</c> where none
    /// of the building's own placements carries one.
    /// </summary>
    public static Igi1ObjectLight Of(
        IEnumerable<WorldPlacement> placements,
        IresArchive? archive)
    {
        ArgumentNullException.ThrowIfNull(placements);
        if (archive == null)
        {
            return null;
        }

        // Entries are keyed by bare file name after backslashes become slashes, so a name stored
        // under a folder still matches; a later entry with the same name replaces an earlier one.
        var byName = new Dictionary<string, IresEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            byName[Path.GetFileName(entry.Name.Replace('\\', '/'))] = entry;
        }

        // Caches decoded pages per lightmap name, including a null for a missing or unreadable
        // entry, so placements sharing a lightmap decode it once and a failure is not retried.
        var reads = new Dictionary<string, ObjectLightmapImage[]>(StringComparer.OrdinalIgnoreCase);
        var models = new List<Lit>();
        foreach (var placement in placements)
        {
            if (!placement.HasLightmap || placement.IsSuppressed)
            {
                continue;
            }

            var lightmap = placement.LightmapEntryName();
            if (!reads.TryGetValue(lightmap, out var pages))
            {
                pages = byName.TryGetValue(lightmap, out var entry) ? Read(entry) : null;
                reads[lightmap] = pages;
            }

            // Bent geometry is used when present; otherwise the mesh is built with a 1/4096 scale,
            // matching the division LightAt applies to the query point.
            var mesh = placement.BentGeometry
                       ?? MefMeshBuilder.Build(placement.Model, 1f / 4096f);
            if (pages is { Length: > 0 } && mesh is not null)
            {
                models.Add(Lit.Place(placement, mesh, pages));
            }
        }

        // Null stands for no lit object at all, as distinct from a model that is present but dark.
        return models.Count == 0 ? null : new Igi1ObjectLight(models);
    }

    /// <inheritdoc/>
    public float? LightAt(Vector3d point)
    {
        // Brings the point into the 1/4096 mesh scale used by Place.
        var x = point.X / 4096.0;
        var y = point.Y / 4096.0;
        var z = point.Z / 4096.0;
        var top = z + Above;
        // The first bound on the drop below top is Above plus Below, 2.0, so only surfaces from
        // 0.5 above to 1.5 below the point are read. For z = 10, top is 10.5 and a face at 10.2
        // has height 0.3.
        var within = 2.0;

        (double Height, float Light)? best = null;
        foreach (var model in _models)
        {
            var dx = x - model.Centre.X;
            var dy = y - model.Centre.Y;
            // A vertical cylinder and a height slab around each model's bounding sphere skip
            // models that cannot hold a face in range.
            if (dx * dx + dy * dy > model.Radius * model.Radius
                || model.Centre.Z - model.Radius > top
                || model.Centre.Z + model.Radius < z - Below)
            {
                continue;
            }

            if (model.Down(x, y, top, within) is { } hit)
            {
                // Narrowing within makes later models accept only higher surfaces, so the result
                // is the highest surface not above top across all models.
                within = hit.Height;
                best = hit;
            }
        }

        return best?.Light;
    }

    /// <summary>The lightmap archive in a mission's lightmaps folder.</summary>
    public static Igi1ObjectLight InMission(IEnumerable<WorldPlacement> placements, string missionDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(missionDirectory);
        // A missing archive file gives a null archive, which makes Of return null.
        var path = Path.Combine(missionDirectory, "lightmaps", "lightmaps.res");
        return Of(placements, File.Exists(path) ? IresArchive.Read(File.ReadAllBytes(path)) : null);
    }

    /// <summary>
    /// A PackFormatException yields null, which Of caches and treats as no pages; other exceptions
    /// propagate.
    /// </summary>
    private static ObjectLightmapImage[] Read(IresEntry entry)
    {
        try
        {
            return ObjectLightmap.Read(entry.Data, AssetFormatProfile.Igi1).Images.ToArray();
        }
        catch (PackFormatException)
        {
            return null;
        }
    }

    /// <summary>One lit placement, its faces' vertices carried into the world.</summary>
    private sealed class Lit
    {
        /// <summary>
        /// World positions used for the hit test, indexed like _local, which still carries the
        /// lightmap coordinates.
        /// </summary>
        private readonly Vector3d[] _world;
        private readonly Vertex3D[] _local;
        private readonly ushort[] _indices;
        /// <summary>
        /// One lightmap page index per triangle, -1 where the triangle has no usable page.
        /// </summary>
        private readonly int[] _pageOf;
        private readonly ObjectLightmapImage[] _pages;

        public Lit(Vector3d centre, double radius, Vector3d[] world, Vertex3D[] local,
            ushort[] indices, int[] pageOf, ObjectLightmapImage[] pages)
        {
            Centre = centre;
            Radius = radius;
            _world = world;
            _local = local;
            _indices = indices;
            _pageOf = pageOf;
            _pages = pages;
        }

        public Vector3d Centre { get; }

        public double Radius { get; }

        public static Lit Place(WorldPlacement placement, MeshGeometry mesh, ObjectLightmapImage[] pages)
        {
            // The transposed orientation carries each local vertex into world axes before the
            // placement position is added; the bounds centre is moved the same way, while the
            // radius is kept as is.
            var inverse = placement.Orientation.Transposed();
            var world = new Vector3d[mesh.Vertices.Length];
            for (var i = 0; i < world.Length; i++)
            {
                var carried = inverse.Transform(mesh.Vertices[i].Position);
                world[i] = new Vector3d(
                    placement.Position.X + carried.X,
                    placement.Position.Y + carried.Y,
                    placement.Position.Z + carried.Z);
            }

            var centred = inverse.Transform(mesh.Bounds.Centre);
            var centre = new Vector3d(
                placement.Position.X + centred.X,
                placement.Position.Y + centred.Y,
                placement.Position.Z + centred.Z);

            var pageOf = new int[mesh.Indices.Length / 3];
            // Faces outside every subset, or in a subset whose page is negative or past the
            // decoded pages, stay -1 and are never hit.
            Array.Fill(pageOf, -1);
            foreach (var subset in mesh.Subsets)
            {
                if (subset.LightmapPage < 0 || subset.LightmapPage >= pages.Length)
                {
                    continue;
                }

                // Only whole triangles inside the subset's range are assigned; trailing indices
                // short of three are ignored.
                for (var index = subset.IndexOffset; index + 2 < subset.IndexOffset + subset.IndexCount; index += 3)
                {
                    pageOf[index / 3] = subset.LightmapPage;
                }
            }

            return new Lit(centre, mesh.Bounds.Radius, world, mesh.Vertices, mesh.Indices, pageOf, pages);
        }

        /// <summary>The nearest of this model's faces lying under the point, and the light there.</summary>
        public (double Height, float Light)? Down(double x, double y, double top, double within)
        {
            (double Height, float Light)? best = null;
            for (var face = 0; face < _pageOf.Length; face++)
            {
                if (_pageOf[face] < 0)
                {
                    continue;
                }

                var a = _indices[face * 3];
                var b = _indices[face * 3 + 1];
                var c = _indices[face * 3 + 2];
                var pa = _world[a];
                var pb = _world[b];
                var pc = _world[c];
                // Barycentric weights are solved in the XY plane only, projecting each face
                // straight down; a near-zero denominator means a face seen edge-on from above,
                // such as a wall, or a degenerate one, and it is skipped.
                var denominator = ((pb.Y - pc.Y) * (pa.X - pc.X)) + ((pc.X - pb.X) * (pa.Y - pc.Y));
                if (Math.Abs(denominator) < 1e-12)
                {
                    continue;
                }

                var alpha = ((pb.Y - pc.Y) * (x - pc.X) + (pc.X - pb.X) * (y - pc.Y)) / denominator;
                var beta = ((pc.Y - pa.Y) * (x - pc.X) + (pa.X - pc.X) * (y - pc.Y)) / denominator;
                var gamma = 1.0 - alpha - beta;
                // Zero weights pass, so a point on an edge or vertex counts as inside.
                if (alpha < 0 || beta < 0 || gamma < 0)
                {
                    continue;
                }

                // Height is the drop from top to the face's interpolated Z; a negative value means
                // the face lies above top, and a hit must also beat the caller's bound and this
                // model's best.
                var height = top - (alpha * pa.Z + beta * pb.Z + gamma * pc.Z);
                if (height < 0 || height >= within || (best is { } taken && height >= taken.Height))
                {
                    continue;
                }

                // The same weights interpolate the lightmap coordinates from the local vertices,
                // so the sample matches the point on the face.
                var u = alpha * _local[a].LightmapU + beta * _local[b].LightmapU + gamma * _local[c].LightmapU;
                var v = alpha * _local[a].LightmapV + beta * _local[b].LightmapV + gamma * _local[c].LightmapV;
                best = (height, Sample(_pages[_pageOf[face]], u, v));
            }

            return best;
        }

        private static float Sample(ObjectLightmapImage page, double u, double v)
        {
            // Coordinates are scaled to pixels, truncated and clamped, so a u of 1.0 or more lands
            // on the last column.
            var x = Math.Clamp((int)(u * page.Width), 0, page.Width - 1);
            var y = Math.Clamp((int)(v * page.Height), 0, page.Height - 1);
            var px = page.Pixels.Span;
            // The page bytes are read as packed BGRA pixels in rows of Width.
            var pixel = MemoryMarshal.Cast<byte, Bgra32>(px)[(y * page.Width) + x];
            // The mean of red, green and blue over 255 gives a value from 0 to 1; a pixel of 255,
            // 128, 0 gives 383 / 765, about 0.5.
            return (pixel.R + pixel.G + pixel.B) / (3f * byte.MaxValue);
        }
    }
}
