namespace FentaTec.Presentation.Cameras;

/// <summary>
/// Tunable parameters for the cinematic orbit a menu/intro <see cref="GameRenderSession"/> drives per
/// frame. All distances are in the session's authored mesh units (the same coordinate system the
/// rest of the renderer works in), <b>not</b> raw world units.
/// Only <see cref="WallAware"/> has a default; the other values are supplied through the constructor.
/// </summary>
public record struct MenuCameraSpec(double Radius, double Height, double SpeedRadiansPerSecond, double StartAngleRadians, float PitchBiasRadians, bool WallAware = false)
{
    /// <summary>Horizontal distance from the map centre to the orbit. Mesh units.</summary>
    public double Radius { get; set; } = Radius;

    /// <summary>Fixed eye height above the orbit centre. Mesh units.</summary>
    public double Height { get; set; } = Height;

    /// <summary>Orbit speed in radians per second; <c>0.12</c> gives roughly a 52s revolution.</summary>
    public double SpeedRadiansPerSecond { get; init; } = SpeedRadiansPerSecond;

    /// <summary>Starting azimuth in radians.</summary>
    public double StartAngleRadians { get; set; } = StartAngleRadians;

    /// <summary>Radians of pitch offset added to tilt the shot.</summary>
    public float PitchBiasRadians { get; init; } = PitchBiasRadians;

    /// <summary>Default menu orbit (radius 140, height 55, speed 0.12 rad/s).</summary>
    public static MenuCameraSpec Default => new(140, 55, 0.12, 0, 0, false);

    /// <summary>When true, the orbital eye is pulled in when the world's own geometry blocks the view from the eye to the look-at point. Default <c>false</c>.</summary>
    public bool WallAware { get; init; } = WallAware;
}
