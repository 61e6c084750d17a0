using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The radiosity lighting a level carries alongside its geometry: object lightmaps,
/// the shading stored on the model instead of computed against the map's lights.
/// </summary>
/// <remarks>
/// Each lit model's lightmap page is sampled at the texel its triangles cover
/// beneath a point, and nothing is given where they cover none.
/// </remarks>
public sealed class Igi1ObjectLight : IBakedLight
{
    // How far above and below a point a lit surface may lie and still shade it.
    public const double Above = 0.5;
    /// <summary>
    /// Below is wider than Above so floors a little beneath a point still shade it; both are in the
    /// world units divided by 4096 in LightAt.
    /// </summary>
    public const double Below = 1.5;

    // Every placed model an object lightmap shades.
    private readonly List<Lit> _models;

    private Igi1ObjectLight(List<Lit> models) => _models = models;

    /// <summary>How many placed models this mission's object lightmaps reach.</summary>
    public Int32 Count => _models.Count;

    /// <summary>
    /// The object lightmaps of the given placements, or <c>null</c> when none apply.
    /// </summary>
    /// <param name="placements">Every placed instance to offer the models from.</param>
    /// <param name="archive">The level's <c>lightmaps.res</c>.</param>
    public static Igi1ObjectLight? Of(
        IEnumerable<WorldPlacement> placements, IresArchive? archive)
    {
        ArgumentNullException.ThrowIfNull(placements);
        if (archive == null) return null;

        var entries = new Dictionary<String, IresEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (IresEntry entry in archive.Entries)
            entries[Path.GetFileName(entry.Name.Replace('\\', '/'))] = entry;

        // Records unpacked per object lightmap, by entry name, decoded once however
        // many placements share it.
        var unpacked = new Dictionary<String, ObjectLightmapImage[]?>(StringComparer.OrdinalIgnoreCase);
        var models = new List<Lit>();
        foreach (WorldPlacement placement in placements)
        {
            // Only unsuppressed placements that carry a lightmap.
            if (!placement.HasLightmap || placement.IsSuppressed) continue;

            String key = placement.LightmapEntryName();
            if (!unpacked.TryGetValue(key, out ObjectLightmapImage[]? pages))
            {
                pages = entries.TryGetValue(key, out IresEntry? entry) ? Read(entry) : null;
                // A failed or absent lightmap is cached as null too, so it is not looked up again
                // for the next placement.
                unpacked[key] = pages;
            }

            // The session's bent copy of the build the surfaces use, or the standing
            // build at this placement's bind pose.
            MeshGeometry built = placement.BentGeometry
                ?? MefMeshBuilder.Build(placement.Model, 1f / 4096f);
            // A placement whose lightmap failed to decode, or has no pages, is dropped without
            // error.
            if (pages is not { Length: > 0 } || built == null) continue;

            models.Add(Lit.Place(placement, built, pages));
        }

        return models.Count == 0 ? null : new Igi1ObjectLight(models);
    }

    /// <summary>
    /// The shade of the nearest lit surface at or below a point, or <c>null</c>
    /// where none covers it.
    /// </summary>
    public Single? LightAt(Vector3d point)
    {
        // Placement and mesh coordinates are in units of 1/4096 of a point's, matching the build
        // scale above; dividing brings the point into that space.
        double x = point.X / 4096d;
        double y = point.Y / 4096d;
        double z = point.Z / 4096d;
        double top = z + Above;

        // The nearest claim down every lit model.
        double within = 2;
        Single? shade = null;
        foreach (Lit model in _models)
        {
            double dx = x - model.Centre.X, dy = y - model.Centre.Y;
            double reach = model.Radius;

            // Out of reach sideways, above, or too far below.
            if (dx * dx + dy * dy > reach * reach
                || model.Centre.Z - reach > top
                || model.Centre.Z + reach < z - Below) continue;

            if (model.Down(x, y, top, within) is { } claim)
            {
                // Narrowing within makes later models only win with a strictly nearer surface.
                within = claim.Along;
                shade = claim.Shade;
            }
        }

        return shade;
    }

    /// <summary>
    /// Every placed model a mission's object lightmaps shade — read once per map,
    /// beside the geometry they light.
    /// </summary>
    public static Igi1ObjectLight? InMission(
        IEnumerable<WorldPlacement> placements, String missionDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(missionDirectory);

        String path = Path.Combine(missionDirectory, "lightmaps", "lightmaps.res");
        IresArchive? archive = File.Exists(path)
            ? IresArchive.Read(File.ReadAllBytes(path)) : null;
        return Of(placements, archive);
    }

    private static ObjectLightmapImage[]? Read(IresEntry entry)
    {
        try
        {
            // One decode serves every placed instance of this page.
            return ObjectLightmap.Read(entry.Data, AssetFormatProfile.Igi1).Images.ToArray();
        }
        catch (PackFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A placed model as a surface to ask: its bounding sphere up front, and the
    /// geometry in world space for the ray tests themselves.
    /// </summary>
    private sealed class Lit
    {
        private Vector3d _centre;
        private double _radius;
        private Vector3d[] _world;
        private Vertex3D[] _local;
        private ushort[] _indices;
        private Int32[] _pageOf;
        private ObjectLightmapImage[] _pages;

        public Lit(
            Vector3d centre, double radius, Vector3d[] world,
            Vertex3D[] local, ushort[] indices, Int32[] pageOf, ObjectLightmapImage[] pages)
        {
            _centre = centre;
            _radius = radius;
            _world = world;
            _local = local;
            _indices = indices;
            _pageOf = pageOf;
            _pages = pages;
        }

        public Vector3d Centre => _centre;
        public double Radius => _radius;

        public static Lit Place(WorldPlacement placement, MeshGeometry mesh, ObjectLightmapImage[] pages)
        {
            // The transpose inverts a pure rotation, which turns the mesh into world orientation
            // here.
            Matrix3f undo = placement.Orientation.Transposed();
            var world = new Vector3d[mesh.Vertices.Length];
            for (int v = 0; v < world.Length; v++)
            {
                Vector3f p = undo.Transform(mesh.Vertices[v].Position);
                world[v] = new Vector3d(
                    placement.Position.X + p.X, placement.Position.Y + p.Y, placement.Position.Z + p.Z);
            }

            Vector3f c = undo.Transform(mesh.Bounds.Centre);
            var centre = new Vector3d(
                placement.Position.X + c.X, placement.Position.Y + c.Y, placement.Position.Z + c.Z);

            // Which page each triangle shades: a subset paints a whole page, so the
            // subset's index window answers. Triangles of no page keep -1.
            var pageOf = new Int32[mesh.Indices.Length / 3];
            // Triangles no subset claims stay -1 and are skipped by Down.
            Array.Fill(pageOf, -1);
            foreach (MeshSubset subset in mesh.Subsets)
                if (subset.LightmapPage >= 0 && subset.LightmapPage < pages.Length)
                    for (int t = subset.IndexOffset; t + 2 < subset.IndexOffset + subset.IndexCount; t += 3)
                        pageOf[t / 3] = subset.LightmapPage;

            return new Lit(centre, mesh.Bounds.Radius, world, mesh.Vertices, mesh.Indices, pageOf, pages);
        }

        // The nearest paged triangle straight below (x, y) from the height top, closer
        // than within, and the shade its lightmap gives there.
        public (double Along, Single Shade)? Down(double x, double y, double top, double within)
        {
            (double Along, Single Shade)? claim = null;
            for (int t = 0; t < _pageOf.Length; t++)
            {
                if (_pageOf[t] < 0) continue;
                int i = _indices[t * 3], j = _indices[t * 3 + 1], k = _indices[t * 3 + 2];
                Vector3d a = _world[i], b = _world[j], c = _world[k];

                // The point's barycentric weights in the triangle's footprint.
                double denominator = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                // A triangle seen edge-on from above has no footprint and cannot be hit by a
                // vertical ray.
                if (Math.Abs(denominator) < 1e-12) continue;
                double wa = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / denominator;
                double wb = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / denominator;
                double wc = 1 - wa - wb;
                // Any negative weight puts the point outside the footprint; zero weights keep
                // edges inside.
                if (wa < 0 || wb < 0 || wc < 0) continue;

                double along = top - (wa * a.Z + wb * b.Z + wc * c.Z);
                // A surface above top is behind the ray's start, and one at within or farther is
                // beaten by an earlier claim.
                if (along < 0 || along >= within || (claim != null && along >= claim.Value.Along)) continue;

                // The texel this point reads: the triangle's own UVs carry the chart.
                double u = wa * _local[i].LightmapU + wb * _local[j].LightmapU + wc * _local[k].LightmapU;
                double v = wa * _local[i].LightmapV + wb * _local[j].LightmapV + wc * _local[k].LightmapV;
                claim = (along, Sample(_pages[_pageOf[t]], u, v));
            }

            return claim;
        }

        // The mean of the three colour channels.
        private static Single Sample(ObjectLightmapImage page, double u, double v)
        {
            // Clamping keeps u or v of exactly 1, or slightly out of range, on the page's edge
            // texel.
            int px = Math.Clamp((int)(u * page.Width), 0, page.Width - 1);
            int py = Math.Clamp((int)(v * page.Height), 0, page.Height - 1);
            Bgra32 pixel = MemoryMarshal.Cast<Byte, Bgra32>(page.Pixels.Span)[py * page.Width + px];
            // Dividing by 3 × 255 maps the average to 0–1, so white gives 1 and black 0.
            return (pixel.R + pixel.G + pixel.B) / (3 * 255f);
        }
    }
}
