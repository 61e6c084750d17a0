namespace GarnoVik.Presentation.Cameras;

/// <summary>Parameters for a deterministic, time-driven menu camera path.</summary>
/// <param name="Radius">Orbit radius in world units.</param>
/// <param name="Height">Camera height (eye Z) in world units.</param>
/// <param name="SpeedRadiansPerSecond">Angular velocity around the orbit.</param>
/// <param name="StartAngleRadians">Angle offset at the first frame.</param>
/// <param name="PitchBiasRadians">Extra downward pitch in radians (applied to move-look yaw/pitch).</param>
public readonly record struct MenuCameraSpec(
    double Radius,
    double Height,
    double SpeedRadiansPerSecond,
    double StartAngleRadians,
    float PitchBiasRadians)
{
    /// <summary>
    /// Default creates a new value on each read, but as a readable record struct every copy
    /// compares equal. A speed of 0.12 rad/s takes about 52 seconds per full orbit.
    /// </summary>
    public static MenuCameraSpec Default => new(
        Radius: 140.0,
        Height: 55.0,
        SpeedRadiansPerSecond: 0.12,
        StartAngleRadians: 0.0,
        PitchBiasRadians: 0f);
}
