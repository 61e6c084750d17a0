using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Whatever the night brings into a frame. Nothing here owns the game loop: the simulation
/// decides a condition and these are its projection into shader units.
/// </summary>
public readonly record struct NightSky(
    float Airglow,
    float CloudCover,
    float StarRadiance,
    Vector3f MoonDirection,
    float MoonRadiance,
    float Seconds = 0f)
{
    /// <summary>No night in the frame.</summary>
    public static NightSky None { get; } = default;
}
