using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Host.Lighting;

/// <summary>
/// The ambient fill a surface catches when nothing else reaches it: the sun's authored ambient
/// scaled by the sky light setting.
/// </summary>
internal static class SkyLight
{
    /// <summary>
    /// Scales every channel of the authored ambient by the same sky light setting; a setting of
    /// zero gives no fill at all.
    /// </summary>
    public static Vector3f Fill(DirectionalLightSettings sun) =>
        sun.Ambient * SkyCVars.SkyLight.Value;
}
