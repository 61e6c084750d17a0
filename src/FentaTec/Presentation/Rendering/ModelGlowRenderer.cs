using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws the glows the world's model meshes carry (lamps, beacons, screens) as additive
/// camera-facing spots, after the world has drawn and collected them.
/// </summary>
public sealed class ModelGlowRenderer : IDisposable
{
    /// <summary>Glows drawn a frame; the rest wait for a frame with fewer.</summary>
    public const int MaximumGlows = 1024;

    private readonly GlowCardPass _pass;
    private readonly IFentaTecLogger _logger;
    private bool _full;

    public ModelGlowRenderer(IGraphicsDevice device, ResourceRegistry? resources, string commonSearchDirectory, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(commonSearchDirectory);
        _pass = new GlowCardPass(device, MaximumGlows);
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Draws each glow at its position with its half size (index units) and colour.</summary>
    public void Draw(IReadOnlyList<WorldGlow> glows, in Camera3D eye, Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(glows);
        int used = 0;
        foreach (WorldGlow glow in glows)
        {
            float half = (float)(glow.HalfSizeUnits / GlowCardPass.UnitsPerMetre);
            if (!(half > 0f) || glow.Colour.A == 0)
                continue;
            used = _pass.Add(used, glow.PositionUnits, half, glow.Colour, eye);
        }

        // Said once, so a crowded level does not fill the log.
        if (glows.Count > MaximumGlows && !_full)
        {
            _full = true;
            _logger.Warning("Glows", $"{glows.Count} model glows; only {MaximumGlows} are drawn a frame.");
        }

        _pass.Draw(used, eye, projection, BlendMode.Additive);
    }

    public void Dispose() => _pass.Dispose();
}
