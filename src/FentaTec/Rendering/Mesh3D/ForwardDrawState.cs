using FentaTec.Core.Numerics;
using FentaTec.Rendering.Sky;

namespace FentaTec.Rendering.Mesh3D;

/// <summary>
/// Everything one forward scene pass reads alongside its projection: the lighting, the fog, the
/// level-detail fade and the per-draw light, exposure and fog settings.
/// </summary>
public readonly record struct ForwardDrawState(
    Matrix4f Projection,
    SceneLighting Lighting,
    SceneFog Fog,
    FogTarget FogTarget,
    DetailFade DetailFade,
    Vector3f ModelAmbient,
    Vector3f VertexSun,
    float LightmapScale,
    float PoseBlend,
    float Exposure,
    Vector3f LampLight,
    bool FirstPerson,
    bool LinearScene = false,
    float ObjectFogNear = 0f,
    float ObjectFogFar = 0f);

/// <summary>
/// The level-detail fade for the object being drawn; a mode above zero turns it on.
/// </summary>
public readonly record struct DetailFade(float Scale, float Offset, float Slope, float Mode)
{
    /// <summary>
    /// The default fade has mode zero, so it is inactive.
    /// </summary>
    public static DetailFade None => default;
    /// <summary>
    /// Only a strictly positive mode turns the fade on; zero or a negative mode leaves scale,
    /// offset and slope unused by this check.
    /// </summary>
    public bool Active => Mode > 0f;
}
