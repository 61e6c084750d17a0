using FentaTec.Rendering;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// One frame's worth of the remastered HUD's inputs - everything that comes from the
/// engine rather than from the HUD model or the theme. Bundled because every widget needs
/// most of it, and because naming the fields beats a twelve-argument list that a new
/// toggle lengthens by one.
/// </summary>
public readonly record struct HudFrame(
    int Width,
    int Height,
    int RequestedScale,
    float Seconds,
    bool Effects,
    float Intensity,
    float CrosshairSpread)
{
    /// <summary>Which extras are drawn.</summary>
    public HudDensity Density { get; init; }

    /// <summary>Whether the readouts' sway is applied to the composed layer.</summary>
    public bool Sway { get; init; }

    /// <summary>Whether threat warnings are shown; off means the banner is never drawn.</summary>
    public bool Threats { get; init; }

    /// <summary>Whether the world-anchored objective waypoint is drawn.</summary>
    public bool WorldObjective { get; init; }

    /// <summary>
    /// The camera's world-to-screen projection, which the world objective waypoint needs.
    /// Null where the caller has none; the waypoint is then not drawn.
    /// </summary>
    public HudProjector? Projector { get; init; }

    /// <summary>
    /// The operator's <b>Edit HUD</b> arrangement - readout moves and per-readout anchors -
    /// or null when there is none, in which case every widget draws exactly as its
    /// authored layout says.
    /// </summary>
    public HudLayoutOverrides? Layout { get; init; }

    /// <summary>The frame for the running engine's look and intensity.</summary>
    public static HudFrame FromSettings(int width, int height, int requestedScale, float seconds, float crosshairSpread) => new(
        width, height, requestedScale, seconds,
        HudCVars.HudFx.Value, HudCVars.HudFxIntensity.Value, crosshairSpread)
    {
        Density = HudCVars.HudDensity.Value,
        Sway = HudCVars.HudSway.Value,
        Threats = HudCVars.HudThreat.Value,
        WorldObjective = HudCVars.WorldObjective.Value,
        Layout = HudLayoutOverrides.Current,
    };
}
