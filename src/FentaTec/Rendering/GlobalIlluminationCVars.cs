using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// Indirect lighting from the baked irradiance probe field and the object
/// lightmap CVars.
/// </summary>
[CVarContainer]
public static class GlobalIlluminationCVars
{
    /// <summary>The registry holding the low, balanced, quality and high values of each CVar.</summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// Off in every preset, including high, so the probe field is only used when set by hand.
    /// </summary>
    public static readonly BoolCVar GlobalIllumination = Presets.Define(
        CVar.Bool("r_gi", false, CVarOptions.Archive, "Light surfaces from the level's baked probe field instead of a flat ambient term."),
        "0", "0", "0", "0");

    // Which object lightmaps the level lights with: 0 the shipped ones, 1 a
    // path-traced bake blended over the shipped ones, 2 the bake alone.
    public static readonly NumericCVar<int> BakedLightmaps = Presets.Define(
        CVar.Int("r_lightmap", 0, 0, 2, CVarOptions.Archive, "Object lightmaps: 0 shipped, 1 path-traced bake over the shipped ones, 2 path-traced bake only."),
        "0", "0", "0", "0");

    // How much of the shipped lightmaps the dynamic lighting adds in a level
    // with no outdoors; 0 adds none.
    public static readonly NumericCVar<float> SunlessLightmapShare = Presets.Define(
        CVar.Float("r_lightmap_sunless_share", 0.1f, 0, 1, CVarOptions.Archive, "Share of the shipped object lightmaps the dynamic lighting adds in a level with no outdoors. 0 is none."),
        "0.1", "0.1", "0.1", "0.1");

    // How much of the shipped lightmaps the dynamic lighting adds at full
    // night; -1 keeps the mission's own look.
    public static readonly NumericCVar<float> NightLightmapShare = CVar.Float("r_lightmap_night_share", -1, -1, 1, CVarOptions.None, "Share of the shipped lightmaps the dynamic lighting adds at full night, 0 to 1; -1 (the default) is the mission's own look.");

    // Probe spacing and a scale on the computed irradiance.
    public static readonly NumericCVar<float> GlobalIlluminationSpacing = Presets.Define(
        CVar.Float("r_gi_probe_spacing", 6, 1, 32, CVarOptions.Archive, "Metres between irradiance probes. Finer resolves smaller rooms and takes longer to bake."),
        "6", "3", "3", "3");

    /// <summary>
    /// Balanced and above use the maximum of 4, four times what the bake computed. Low keeps 1, but
    /// every preset leaves r_gi off.
    /// </summary>
    public static readonly NumericCVar<float> GlobalIlluminationIntensity = Presets.Define(
        CVar.Float("r_gi_intensity", 1, 0, 4, CVarOptions.Archive, "How strongly the probe field lights surfaces; 1 is the amount the bake computed."),
        "1", "4", "4", "4");
}
