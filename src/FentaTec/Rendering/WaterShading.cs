using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The environment a level's water is rendered with.
/// </summary>
/// <param name="Eye">The camera's worldspace position.</param>
/// <param name="SunDirection">The sun's worldspace travel direction.</param>
/// <param name="SunColour">The directional light's colour cue, before exposure.</param>
/// <param name="Ambient">The scene ambient, in light units.</param>
/// <param name="Diffuse">The scene diffuse, in light units.</param>
/// <param name="Specular">The scene specular, in light units.</param>
/// <param name="MinimumFacing">The facing the reflection falloff is measured from.</param>
/// <param name="IsAboveWater">Whether the camera stands above the water.</param>
public readonly record struct WaterShading(
    Vector3f Eye,
    Vector3f SunDirection,
    Vector3f SunColour,
    Vector3f Ambient,
    Vector3f Diffuse,
    Vector3f Specular,
    float MinimumFacing,
    bool IsAboveWater);
