using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// The global fog cvars.
/// </summary>
[CVarContainer]
public static class FogCVars
{
    /// <summary>
    /// Each access reads GraphicsPresetRegistry.Default, so each Define call below registers with
    /// whatever the default registry is then.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// Held to -0.95 to 0, so this lobe always scatters backward or not at all.
    /// </summary>
    public static readonly NumericCVar<float> FogBackScatter = Presets.Define(
        CVar.Float("r_fog_back_scatter", -0.25f, -0.95f, 0f, CVarOptions.Archive,
            "Anisotropy of the fog's backward lobe; what keeps a light shaft visible from the side."),
        "-0.25", "-0.25", "-0.25", "-0.25");

    /// <summary>
    /// This weight decides how scattering is split between the backward lobe and the forward lobe
    /// set by r_fog_anisotropy.
    /// </summary>
    public static readonly NumericCVar<float> FogBackScatterWeight = Presets.Define(
        CVar.Float("r_fog_back_weight", 0.25f, 0f, 1f, CVarOptions.Archive,
            "How much of the fog's scattering goes into its backward lobe, 0 to 1."),
        "0.25", "0.25", "0.25", "0.25");

    /// <summary>
    /// Low turns the variation off, medium uses 0.3, and high and ultra keep the 0.5 default.
    /// </summary>
    public static readonly NumericCVar<float> FogNoise = Presets.Define(
        CVar.Float("r_fog_noise", 0.5f, 0f, 1f, CVarOptions.Archive,
            "How much the fog's density varies, drifting with the wind; 0 is an even medium."),
        "0", "0.3", "0.5", "0.5");

    /// <summary>Fogs the world the way the original does.</summary>
    public static readonly BoolCVar RetailFog = Presets.Define(
        CVar.Bool("r_fog_retail", false, CVarOptions.Archive,
            "Fog the world the way the original does: exp(-density * view depth) into the level's own fog colour."),
        "1", "0", "0", "0");

    /// <summary>Samples per volumetric fog ray; 0 turns the fog off.</summary>
    public static readonly NumericCVar<int> FogQuality = Presets.Define(
        CVar.Int("r_fog_quality", 32, 0, 128, CVarOptions.Archive,
            "Samples per volumetric fog ray; 0 turns the fog off."),
        "0", "32", "64", "96");

    /// <summary>Fog extinction per metre at the base height: 0 derives it from the level's own FlatSky data.</summary>
    public static readonly NumericCVar<float> FogDensity = Presets.Define(
        CVar.Float("r_fog_density", 0f, 0f, 0.2f, CVarOptions.Archive,
            "Fog extinction per metre at its base height; 0 derives it from the level's own FlatSky data."),
        "0", "0", "0", "0");

    /// <summary>Metres over which the fog thins out with height.</summary>
    public static readonly NumericCVar<float> FogHeightFalloff = Presets.Define(
        CVar.Float("r_fog_height", 24f, 1f, 400f, CVarOptions.Archive,
            "Height in metres over which fog thins out. Lower pools it harder into valleys."),
        "24", "24", "24", "24");

    /// <summary>Henyey-Greenstein anisotropy: positive scatters towards the sun, making a lit shaft of fog.</summary>
    public static readonly NumericCVar<float> FogAnisotropy = Presets.Define(
        CVar.Float("r_fog_anisotropy", 0.7f, -0.95f, 0.95f, CVarOptions.Archive,
            "Forward scattering, -0.95 to 0.95. Positive makes fog glow towards the sun."),
        "0.7", "0.7", "0.7", "0.7");

    /// <summary>How far along each ray the fog is marched, in metres.</summary>
    public static readonly NumericCVar<float> FogDistance = Presets.Define(
        CVar.Float("r_fog_distance", 500f, 50f, 2000f, CVarOptions.Archive,
            "How far volumetric fog is marched, in metres."),
        "500", "500", "500", "500");
}
