using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The team-marking treatment of a soldier seen through the binoculars,
/// kept separate so its drawing path is exercisable without a running game.
/// </summary>
public static class BinocularMarking
{
    /// <summary>
    /// Draws one soldier's body as its team marking. The default treatment is
    /// an outline; <see cref="HudCVars.BinocularSilhouette"/> substitutes a
    /// flat-colour silhouette.
    /// </summary>
    public static void Draw(
        IMeshDrawDevice device,
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        BinocularMarkerColor marker,
        float radiusPixels)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The setting is read on every draw, so toggling it switches the treatment from the next
        // frame.
        if (HudCVars.BinocularSilhouette.Value)
        {
            device.DrawSilhouette(mesh, ranges, in modelView, Group(marker));
            // Returning here keeps a soldier from being drawn both as a silhouette and as an
            // outline.
            return;
        }

        // Only the outline uses radiusPixels; the silhouette path ignores it.
        device.DrawOutline(mesh, ranges, in modelView, Glow(marker), radiusPixels, false);
    }

    /// <summary>The body-outline colour for a team's marking.</summary>
    public static Bgra32 Glow(BinocularMarkerColor marker) => marker switch
    {
        BinocularMarkerColor.Team => Bgra32.FromRgba(96, 220, 120, 200),
        BinocularMarkerColor.Disabled => Bgra32.FromRgba(96, 150, 255, 200),
        _ => Bgra32.FromRgba(255, 72, 72, 210),
    };

    /// <summary>The silhouette-blend group for each team.</summary>
    public static SilhouetteGroup Group(BinocularMarkerColor marker) => marker switch
    {
        BinocularMarkerColor.Team => SilhouetteGroup.Team,
        BinocularMarkerColor.Disabled => SilhouetteGroup.Disabled,
        _ => SilhouetteGroup.Hostile,
    };
}
