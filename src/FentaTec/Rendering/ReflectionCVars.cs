using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
///     How surfaces are reflected, shared by every backend: the screen-space march, the ray-traced
///     reflections of hardware ray tracing, and the reflection probes both fall back on. They
///     stay separate from <see cref="ReconstructionCVars" /> because nothing about them changes
///     how the pixels are estimated, only what the scene contains.
/// </summary>
[CVarContainer]
public static class ReflectionCVars
{
    /// <summary>
    /// The four trailing values on each cvar are its values for each preset, lowest first.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// The value is the step count per marched ray, so 0 turns marching off. That is both the
    /// default and the lowest preset.
    /// </summary>
    public static readonly NumericCVar<int> Reflections = Presets.Define(CVar.Int(
        "r_ssr", 0, minimum: 0, maximum: 256,
        CVarOptions.Archive,
        help:
        "Screen-space reflection: steps per marched ray, and 0 not to march. Unused on a frame that traces."),
        "0", "32", "48", "64");

    /// <summary>
    /// Higher presets set 1.7, above the physical amount of 1. Allowed range is 0 to 2.
    /// </summary>
    public static readonly NumericCVar<float> ReflectionIntensity = Presets.Define(CVar.Float(
        "r_ssr_intensity", 1f, 0f, 2f,
        CVarOptions.Archive,
        help: "How strongly surfaces reflect; 1 is the physical amount."),
        "1", "1.7", "1.7", "1.7");

    // The screen march's own cut-off, kept apart from r_rt_reflection_roughness so one pipeline's
    // preference does not move the other.
    public static readonly NumericCVar<float> ReflectionMaxRoughness = Presets.Define(CVar.Float(
        "r_ssr_max_roughness", 0.22f, 0f, 1f,
        CVarOptions.Archive,
        "Roughest surface that still marches a screen ray; rougher ones keep the smooth probe fallback."),
        "0.22", "0.5", "0.5", "0.5");

    /// <summary>The roughest surface a reflection ray is traced for once
    /// <see cref="RayTracingCVars.TracedReflections" /> is on. This is a separate switch from
    /// <see cref="ReflectionMaxRoughness" />, which governs only the screen march, so one
    /// pipeline's preference cannot move the other's.</summary>
    public static readonly NumericCVar<float> TracedReflectionMaxRoughness = Presets.Define(CVar.Float(
        "r_rt_reflection_roughness", 0.6f, 0f, 1f,
        CVarOptions.Archive,
        help:
        "Roughest surface a traced reflection ray is fired for. Separate from r_ssr_max_roughness."),
        "0.6", "0.6", "0.6", "0.6");

    /// <summary>
    ///     The most radiance a traced reflection ray may contribute.
    /// </summary>
    public static readonly NumericCVar<float> TracedReflectionClamp = Presets.Define(CVar.Float(
        "r_rt_reflection_clamp", 50f, 0f, 1000f,
        CVarOptions.Archive,
        help: "Ceiling on one traced reflection ray's radiance; stops a bright hit reading as a firefly."),
        "50", "50", "50", "50");

    /// <summary>
    ///     The resolution, in texels square, of every texture in the traced reflection's albedo
    ///     array.
    /// </summary>
    public static readonly NumericCVar<int> ReflectionTexture = Presets.Define(CVar.Int(
        "r_reflection_texture", 128, minimum: 64, maximum: 256,
        CVarOptions.Archive,
        help: "Texels square per texture in the traced reflection's albedo array (67 MB at 128, 268 MB at 256)."),
        "64", "128", "128", "256");

    /// <summary>
    ///     How much of a window pane's reflection reaches the picture, as a multiplier on the
    ///     Fresnel share.
    /// </summary>
    public static readonly NumericCVar<float> GlassReflection = Presets.Define(CVar.Float(
        "r_glass_reflection", 1f, 0f, 8f,
        CVarOptions.Archive,
        help: "How much of a window pane's reflection reaches the picture; multiplies the Fresnel share."),
        "1", "1", "1", "1");
}
