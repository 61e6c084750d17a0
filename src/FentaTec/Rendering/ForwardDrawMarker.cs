using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// How a forward draw reads as a TD. The marker is an ordinary channel value rather than a dedicated vertex, because
/// the sprite path packs its own <c>Position</c>, <c>Size</c>, <c>UV</c> and <c>Rgb</c> attributes into the same slot
/// and has no room for a flag of its own. Kept apart from the renderer so that <c>FentaTec.Rendering.Tests</c>, which
/// cannot reference the Slang-built shaders assembly, can hold the policy.
/// </summary>
public static class ForwardDrawMarker
{
    /// <summary>The single-sided translucent path; the only value the shader discards below.</summary>
    public const float Translucent = -1f;

    /// <summary>The studio-rig first-person path, by analogy with the earlier IGI 2 work.</summary>
    public const float LitFirstPerson = 0f;

    /// <summary>Ordinary world geometry.</summary>
    public const float World = 1f;

    /// <summary>The unlit first-person path.</summary>
    public const float UnlitFirstPerson = 2f;

    /// <summary>The marker a draw should carry. Translucency wins over everything else: a weapon seen through glass is still glass.</summary>
    public static float For(BlendMode blend, bool firstPerson, LightingModel lighting)
    {
        // Any non-opaque blend mode is checked first, so a translucent first-person draw is still
        // marked translucent rather than lit or unlit first person.
        if (blend != BlendMode.Opaque) return Translucent;
        if (!firstPerson) return World;
        // Every lighting model except Unlit goes to the studio rig; only Unlit takes the unlit
        // first-person path.
        return lighting != LightingModel.Baked ? LitFirstPerson : UnlitFirstPerson;
    }

    /// <summary>Whether a marker means this is a studio-lit first-person draw, and should take the rig rather than a world light.</summary>
    public static bool IsStudioRig(float marker) => marker == LitFirstPerson;

    /// <summary>The alpha a vertex should carry, so the shader can read the path back out.</summary>
    public static float AlphaFor(float marker) => marker;
}
