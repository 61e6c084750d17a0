/*
 * Reports the baked terrain brightness under a point by taking the first terrain binding that
 * contains it and reading the nearest lightmap texel through a colour ramp. Of builds an instance
 * once from the terrain and level root, and returns null when there are no lightmaps or no
 * bindings.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

// The baked terrain light under IGI 1: the brightness of the lightmap texel beneath a point,
// or nothing where no terrain binding covers it.
public sealed class Igi1GroundLight : IBakedLight
{
    private readonly TerrainLightmaps _pages;
    private readonly TerrainLightBindings _bindings;

    private Igi1GroundLight(TerrainLightmaps pages, TerrainLightBindings bindings)
    {
        _pages = pages;
        _bindings = bindings;
    }

    public static Igi1GroundLight? Of(TerrainData? terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        TerrainLightmaps? pages = terrain?.Lightmaps;
        if (pages is null)
        {
            return null;
        }

        TerrainLightBindings bindings = TerrainLightBindings.Build(terrain!, levelRoot);
        return bindings.IsEmpty ? null : new Igi1GroundLight(pages, bindings);
    }

    public float? LightAt(Vector3d point)
    {
        // Entries are scanned in order and the first containing one wins, so overlaps go to the
        // earlier binding.
        foreach (TerrainLightBindings.Entry entry in _bindings.Entries)
        {
            if (!entry.Contains(point))
            {
                continue;
            }

            TerrainLightmapPage page = _pages.Pages[entry.Page];
            (double u, double v) = entry.Binding.Project(point.X, point.Y);
            // Clamping keeps edge points in range: with Size 64, u = 1.0 gives 64, clamped to 63.
            int x = Math.Clamp((int)(u * page.Size), 0, page.Size - 1);
            int y = Math.Clamp((int)(v * page.Size), 0, page.Size - 1);
            Bgra32 shade = _bindings.Ramp[page.Texels.Span[y * page.Size + x]];
            // Dividing the RGB sum by 765 (3 × 255) maps black to 0 and white to 1.
            return (shade.R + shade.G + shade.B) / 765f;
        }

        return null;
    }
}
