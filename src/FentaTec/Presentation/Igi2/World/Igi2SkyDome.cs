using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// The outdoor sky dome, raised directly from I.G.I. 2's FlatSky.
/// </summary>
/// <remarks>
/// The geometry and the shading are <see cref="SkyDomeGeometry"/>'s; this class supplies
/// the dome's dimensions and the ring colours a <c>FlatSky</c> declares.
/// </remarks>
public static class Igi2SkyDome
{
    /// <summary>The radius of the dome.</summary>
    public const float Radius = 8_000f;

    /// <summary>The depth of the skirt below the horizon.</summary>
    public const float SkirtDepth = -4_000f;

    /// <summary>The number of rings of the dome.</summary>
    public const int RingCount = 15;

    /// <summary>The vertices of each ring.</summary>
    public const int RingVertexCount = 20;

    /// <summary>The spacing between the rings, in radians.</summary>
    public const float RingStep = 0.10471976f;

    /// <summary>The spacing between the vertices of a ring, in radians.</summary>
    public const float VertexStep = 0.31415927f;

    /// <summary>The vertices of the whole dome.</summary>
    public const int VertexCount = 321;

    /// <summary>The dome angle <paramref name="degrees"/> in radians.</summary>
    public static float HalfAngleOf(float degrees) => degrees * MathF.PI / 180f;

    /// <summary>
    /// The ring colours: top twice, then the two middle colours, then the two bottom
    /// colours. When the sky snaps its colours, the second colour of each pair is used
    /// for both.
    /// </summary>
    public static Vector3f[] ColourTableFor(FlatSkyTask sky)
    {
        // Without the snap flag each pair blends from its first colour to its second; with it both
        // entries of a pair are the second colour, so that band has one flat colour.
        ArgumentNullException.ThrowIfNull(sky);

        var middle1 = sky.SnapColours ? sky.MiddleColour2 : sky.MiddleColour1;
        var middle2 = sky.MiddleColour2;
        var bottom1 = sky.SnapColours ? sky.BottomColour2 : sky.BottomColour1;
        var bottom2 = sky.BottomColour2;
        // The top colour appears twice so every band, including the top one, is a pair of entries,
        // six in all.
        return [sky.TopColour, sky.TopColour, middle1, middle2, bottom1, bottom2];
    }

    /// <summary>
    /// A dome of <paramref name="colours"/>, which must be six: top, top again, middle,
    /// middle, bottom, bottom, exactly as <see cref="ColourTableFor"/>
    /// lays them out.
    /// </summary>
    public static (Vector3f[] Positions, Bgra32[] Colours) Build(Vector3f[] colours, float halfAngle)
    {
        ArgumentNullException.ThrowIfNull(colours);

        // The colour count is not checked here; it must be the six-entry layout of ColourTableFor
        // for the geometry to read it.
        return SkyDomeGeometry.Build(Radius, halfAngle, colours);
    }

    /// <summary>
    /// A vertex's colour from the four ring colours it blends between.
    /// </summary>
    public static Bgra32 Shade(
        Vector3f northAbove,
        Vector3f southAbove,
        Vector3f northBelow,
        Vector3f southBelow,
        float around,
        float down) =>
        SkyDomeGeometry.Shade(northAbove, southAbove, northBelow, southBelow, around, down);
}
