using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>The renderer's connections, read at the point a frame is built.</summary>
[CVarContainer]
public static class LightingCVars
{
    /// <summary>
    /// Each preset-defined setting below lists one value per quality preset, in the registry's
    /// preset order, after its default.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>Deferred shading's record → light → present loop.</summary>
    public static readonly BoolCVar Deferred = Presets.Define(CVar.Bool(
        "r_deferred",
        true,
        CVarOptions.Archive,
        "Record surfaces into a G-buffer and light them afterwards. Needed for shadows, AO and reflections."),
        "0", "1", "1", "1");

    /// <summary>
    /// Only the first preset uses the baked model. Every other preset switches to dynamic, which
    /// drops the baked lighting.
    /// </summary>
    public static readonly EnumCVar<LightingModel> Lighting = Presets.Define(CVar.Choice(
        "r_lighting",
        LightingModel.Baked,
        CVarOptions.Archive,
        "Light source: baked reproduces the original, hybrid adds the sun, dynamic ignores the bakes."),
        "baked", "dynamic", "dynamic", "dynamic");

    /// <summary>
    /// All four presets give the same value as the default, so changing presets never moves the
    /// light scale away from 0.875.
    /// </summary>
    public static readonly NumericCVar<float> LightScale = Presets.Define(CVar.Float(
        "r_light_scale",
        0.875f,
        0.1f,
        2f,
        CVarOptions.Archive,
        "Scales dynamic lighting to match what the level's textures were painted for."),
        "0.875", "0.875", "0.875", "0.875");

    /// <summary>
    /// Flat ambient fill for the dynamic model. Zero leaves the indirect light to the GI.
    /// Not archived, and not part of the graphics presets.
    /// </summary>
    public static readonly NumericCVar<float> AmbientScale = CVar.Float(
        "r_ambient_scale",
        0f,
        0f,
        2f,
        CVarOptions.None,
        "Scales the dynamic model's flat ambient fill; 0 removes it and lets the GI carry the indirect. Only the dynamic model reads it.");

    /// <summary>
    /// Scales the dynamic model's real-time sun against the hemispherical sky fill.
    /// Archived so tuning survives restart.
    /// </summary>
    public static readonly NumericCVar<float> SunScale = Presets.Define(CVar.Float(
        "r_sun_scale",
        1f,
        0.25f,
        16f,
        CVarOptions.Archive,
        "Calibrates the real-time sun against the sky fill. Only the dynamic lighting model reads it."),
        "1", "7", "7", "7");
}
