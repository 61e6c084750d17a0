/*
 * Samples the terrain's baked lightmaps as a brightness at a world point. Of returns null when the
 * terrain has no lightmaps or the built bindings are empty. LightAt uses the first binding entry
 * containing the point, projects its XY to page coordinates, and picks a texel. It then maps that
 * texel through the ramp and averages red, green and blue.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.World;
using GarnoVik.Game.World;
namespace GarnoVik.Game.Igi1.World;

/// <summary>The terrain's baked static lighting, sampled at any world XY.</summary>
public sealed class Igi1GroundLight : IBakedLight
{
    private readonly TerrainLightmaps _pages;
    private readonly TerrainLightBindings _bindings;

    private Igi1GroundLight(TerrainLightmaps pages, TerrainLightBindings bindings)
    {
        _pages = pages;
        _bindings = bindings;
    }

    /// <returns><see langword="null"/> when no live binding wears a page.</returns>
    public static Igi1GroundLight? Of(TerrainData? terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        TerrainLightmaps? pages = terrain?.Lightmaps;
        if (pages is null) { return null; }
        TerrainLightBindings bindings = TerrainLightBindings.Build(terrain!, levelRoot);
        return bindings.IsEmpty ? null : new Igi1GroundLight(pages, bindings);
    }

    /// <returns>light percentage in 0.0..1.0, or <see langword="null"/> when no live page covers the point.</returns>
    public float? LightAt(Vector3d point)
    {
        foreach (TerrainLightBindings.Entry e in _bindings.Entries)
        {
            if (!e.Contains(point)) { continue; }
            TerrainLightmapPage page = _pages.Pages[e.Page];
            (double u, double v) = e.Binding.Project(point.X, point.Y);
            // UV is scaled to texels and clamped, so u of exactly 1.0 on a 64-texel page gives 63
            // rather than running past the edge.
            int x = Math.Clamp((int)(u * page.Size), 0, page.Size - 1);
            int y = Math.Clamp((int)(v * page.Size), 0, page.Size - 1);
            Bgra32 lit = ((ReadOnlySpan<Bgra32>)_bindings.Ramp)[page.Texels.Span[y * page.Size + x]];
            return (lit.R + lit.G + lit.B) / (3 * 255f);
        }
        return null;
    }
}
