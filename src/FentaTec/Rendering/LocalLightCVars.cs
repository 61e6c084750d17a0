using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// Level-lighting controls, registered beside the renderer that obeys them.
/// </summary>
[CVarContainer]
public static class LocalLightCVars
{
    /// <summary>
    /// Resolved on every read rather than cached, so each control registers with whichever registry
    /// is the default when the class initialises. Define ties a control to four preset strings,
    /// listed from the lowest preset up; every value must parse as the control's type and fall
    /// inside its range, as 0 to 64 does for the lamp scale. The lowest preset turns lamps and
    /// their shadows off, while every higher preset sets a lamp scale of 6 with shadows on. The
    /// denoise control carries no visual-quality option, so it keeps 1 in every preset and is a
    /// measurement switch rather than a quality step. Source size stays above 0.02 and range above
    /// 0.25, so neither can collapse to zero.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// How strongly the level's detected light fixtures are treated as real lights. Zero is
    /// off.
    /// </summary>
    public static readonly NumericCVar<float> LocalLightScale =
        Presets.Define(CVar.Float("r_local_light_scale", 0f, 0f, 64f, CVarOptions.Archive,
            "Strength of the level's detected lamp fixtures as real lights. 0 is off."),
            "0", "6", "6", "6");

    /// <summary>
    /// Whether the level's lamps are traced against the world, so they cannot light through
    /// walls.
    /// </summary>
    public static readonly NumericCVar<int> LocalLightShadows =
        Presets.Define(CVar.Int("r_local_light_shadows", 1, 0, 1, CVarOptions.Archive,
            "Trace the level's lamps against the world so they cannot light through walls."),
            "0", "1", "1", "1");

    /// <summary>
    /// Whether the traced shadow is filtered before it is used. Off is for measurement.
    /// </summary>
    public static readonly NumericCVar<int> LampDenoise =
        Presets.Define(CVar.Int("r_lamp_denoise", 1, 0, 1, CVarOptions.None,
            "Filter the traced lamp shadow before shading with it. Off is for measurement only."),
            "1", "1", "1", "1");

    /// <summary>
    /// The largest a fixture is treated as when sampling its shadow. Wider is softer and
    /// noisier.
    /// </summary>
    public static readonly NumericCVar<float> LocalLightSource =
        Presets.Define(CVar.Float("r_local_light_source", 0.25f,
            0.02f, 2f,
            CVarOptions.Archive,
            "Largest a fixture is treated as when sampling its shadow. Wider is softer and noisier."),
            "0.25", "0.25", "0.25", "0.25");

    /// <summary>How far a detected lamp reaches, against its derived reach. Higher lights
    /// further, and leaks.</summary>
    public static readonly NumericCVar<float> LocalLightRange =
        Presets.Define(CVar.Float("r_local_light_range", 3f,
            0.25f, 8f, CVarOptions.Archive,
            "How far a detected lamp reaches, against its derived reach. Higher lights further, and leaks."),
            "3", "3", "3", "3");

    /// <summary>
    /// Whether the level's lamps are detected: emissive fixtures, real lights at each, and
    /// their bounce.
    /// </summary>
    public static readonly NumericCVar<int> GlobalIlluminationLamps =
        Presets.Define(CVar.Int("r_gi_lamps", 1, 0, 1, CVarOptions.Archive,
            "Detect the level's lamps: emissive fixtures, real lights at each, and their bounce."),
            "1", "1", "1", "1");

    /// <summary>
    /// How brightly detected lamp geometry glows, against the strength detection derived
    /// from it. Zero is none of that — nothing glows.
    /// </summary>
    public static readonly NumericCVar<float> LampEmissiveScale =
        Presets.Define(CVar.Float("r_lamp_emissive", 1f,
            0f, 4f, CVarOptions.Archive,
            "How brightly detected lamp geometry glows, against the detected strength. 0 stops it glowing."),
            "1", "1", "1", "1");
}
