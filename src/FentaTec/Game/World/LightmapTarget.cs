using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One draw record's lightmap chart: the rasterised texels of the record's geometry, and the
/// light baked into them.
/// </summary>
public sealed class LightmapTarget
{
    /// <summary>
    /// All three arrays hold width × height entries, in row-major order, and share one index.
    /// </summary>
    internal LightmapTarget(int placementIndex, int recordIndex, int page, int width, int height)
    {
        PlacementIndex = placementIndex;
        RecordIndex = recordIndex;
        Page = page;
        Width = width;
        Height = height;
        Texels = new LightmapTexel[width * height];
        Radiance = new Vector3f[width * height];
        Direct = new Vector3f[width * height];
    }

    /// <summary>Index of the placement the record belongs to.</summary>
    public int PlacementIndex { get; }

    /// <summary>Index into the model's DrawList for this record.</summary>
    public int RecordIndex { get; }

    /// <summary>
    /// The chart size in texels. A UV of 0 to 1 spans the full Width and Height.
    /// </summary>
    public int Page { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Row-major world-space geometry.</summary>
    public LightmapTexel[] Texels { get; }

    /// <summary>Baked light, direct plus bounces, in linear floating point; row-major.</summary>
    public Vector3f[] Radiance { get; }

    /// <summary>
    /// The direct radiance. Each bounce pass adds its gathered light to this value instead of
    /// tracing direct light again.
    /// </summary>
    public Vector3f[] Direct { get; }
}
