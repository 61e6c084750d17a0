namespace FentaTec.Rendering;

/// <summary>
/// What is projected over the HUD layer: the visor effects and the hit effects.
/// <see cref="None"/> draws nothing.
/// </summary>
public readonly record struct HudFxSettings
{
    /// <summary>Strength of the visor effects, 0 to 1.</summary>
    public float Intensity { get; init; }

    /// <summary>How much the projected frame bows.</summary>
    public float Curvature { get; init; }

    /// <summary>How far, in pixels, the red and blue fringes sit apart.</summary>
    public float FringePixels { get; init; }

    /// <summary>How many scanlines fit the screen.</summary>
    public float ScanlineDensity { get; init; }

    /// <summary>How dark each scanline falls.</summary>
    public float ScanlineStrength { get; init; }

    /// <summary>How far the frame has appeared.</summary>
    public float Appear { get; init; }

    /// <summary>How much the HUD's lines glow.</summary>
    public float Glow { get; init; }

    /// <summary>The clock that drives the animated effects.</summary>
    public float Seconds { get; init; }

    /// <summary>How far the frame is shaken by hits.</summary>
    public (float X, float Y) Shake { get; init; }

    /// <summary>The hit effect on each side, as (left, right, top, bottom).</summary>
    public (float Left, float Right, float Top, float Bottom) Damage { get; init; }

    /// <summary>The colour of the hit effect.</summary>
    public (float R, float G, float B) DamageColour { get; init; }

    public float Wheel { get; init; }

    /// <summary>
    /// Every field is zero, so Intensity is 0 and IsActive is false. This is the value to pass when
    /// nothing should be drawn over the HUD.
    /// </summary>
    public static HudFxSettings None => default;

    /// <summary>True when anything will be drawn at all.</summary>
    public bool IsActive => Intensity > 0f;
}
