/*
 * Supplies HUD icons from I.G.I.-2 sprite resources, looking each icon up by name through the
 * provider delegate on every call rather than caching it, and always using frame 0. TryMeasure
 * reports that frame's size, Draw renders it at a uniform scale with alpha blending, and Resolve
 * hands back the resource itself.
 */
using System;

using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Igi2.World;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation.Igi2.Hud;

/// <summary>Draws shared icon vocabulary from native HUD sprite frame 0.</summary>
internal sealed class Igi2HudIcons(Func<Igi2SpriteResources?> assets) : IHudIconSource
{
    public bool TryMeasure(HudIcon icon, out float width, out float height)
    {
        SpriteResource? unit = icon.IsSome ? assets()?.Get(icon.Name) : null;
        if (unit?.Asset is { Frames.Count: > 0 }) { width = unit.Asset.Frames[0].Width; height = unit.Asset.Frames[0].Height; return true; }
        // An empty icon, a null provider, a missing resource or one without frames all report zero
        // size and false.
        width = 0; height = 0; return false;
    }

    public void Draw(FentaTec.Rendering.SpriteBatch batch, HudIcon icon, float x, float y, float scale, Core.Graphics.Bgra32 colour)
    {
        SpriteResource? unit = icon.IsSome ? assets()?.Get(icon.Name) : null;
        if (unit?.Asset?.Frames is { Count: > 0 })
        {
            var frame = unit.Asset.Frames[0];
            unit.DrawFrame(batch, ref frame, x, y, scale, scale, colour, FentaTec.Rendering.BlendMode.AlphaBlend);
        }
    }

    public SpriteResource? Resolve(HudIcon icon) => icon.IsSome ? assets()?.Get(icon.Name) : null;
}
