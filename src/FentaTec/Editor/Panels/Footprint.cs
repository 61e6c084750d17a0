/*
 * Derives a level's ground bounds from a mesh file. The bytes come from the node's entry when it
 * has one, otherwise from the host. The model is then parsed permissively and its vertex positions
 * are reduced to per-axis minimums and maximums. A missing file, an empty mesh or one of the
 * listed parse failures all yield null.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Host.Editor;

namespace FentaTec.Editor.Panels;

/// <summary>A level's ground bounds, scaled from mesh units.</summary>
internal sealed record Footprint(
    double MinX,
    double MaxX,
    double MinY,
    double MaxY,
    double MinZ)
{
    /// <summary>Reads the mesh from the file's entry data or from the host's file.</summary>
    public static Footprint? Read(IEditorHost host, ContentNode file)
    {
        var bytes = ReadOnlyMemory<byte>.Empty;
        var ires = file.Entry;
        if (ires is not null)
        {
            bytes = ires.Data;
        }
        else if (!host.TryReadFile(file.Path, out bytes))
        {
            return null;
        }

        try
        {
            var model = MefModel.Read(bytes, AssetFormatProfile.Permissive);
            if (model.Vertices.Length == 0)
            {
                return null;
            }

            // Starting from opposite extremes lets the first vertex set both bounds, and the empty
            // check above keeps these seeds out of any result.
            var min = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
            foreach (var vertex in model.Vertices)
            {
                var p = vertex.Position;
                min = new(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
                max = new(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
            }

            // Example: a vertex X of 8192 mesh units becomes 2.0; only the Z minimum is kept, not
            // the Z maximum.
            const double scale = 1.0 / 4096.0;
            return new Footprint(
                min.X * scale, max.X * scale,
                min.Y * scale, max.Y * scale,
                min.Z * scale);
        }
        catch (Exception exception) when (
            exception is IlffFormatException or PackFormatException
                or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }
}
