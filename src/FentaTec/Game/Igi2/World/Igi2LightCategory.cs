using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>The scene's ambient light, fog and fog density for one light colour.</summary>
public readonly record struct Igi2LightCategory(Vector3f Ambient, Vector3f FogColour, float FogDensity)
{
    /// <summary>Interpolates linearly between two light colours.</summary>
    public static Igi2LightCategory Lerp(Igi2LightCategory from, Igi2LightCategory to, X87Single t)
        => new(
            Igi2KeyframeSpan.Lerp(from.Ambient, to.Ambient, t),
            Igi2KeyframeSpan.Lerp(from.FogColour, to.FogColour, t),
            (((X87Single)to.FogDensity - (X87Single)from.FogDensity) * t + (X87Single)from.FogDensity).F);
}
