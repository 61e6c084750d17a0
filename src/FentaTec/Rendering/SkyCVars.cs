using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>The sky, the night's light, and the star field.</summary>
[CVarContainer]
public static class SkyCVars
{
    /// <summary>
    /// This is a property so that the field initialisers below do not depend on declaration order.
    /// Define pairs each console variable with its per-preset string values. The r_painted_sky and
    /// r_mission_* variables bypass presets, so changing the preset never alters them. The mission
    /// variables carry the Rule option and act only as multipliers on the matching settings. They
    /// are combined in the Effective members below.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>Share of the level's painted sky kept over the atmosphere, 0 to 1; -1 keeps the mission's own look.</summary>
    public static readonly NumericCVar<float> PaintedSky = CVar.Float(
        name: "r_painted_sky",
        defaultValue: -1f,
        minimum: -1f,
        maximum: 1f,
        flags: CVarOptions.None,
        help: "Share of the level's painted sky kept over the atmosphere, 0 " +
                     "to 1; -1 (the default) is the mission's own look.");

    /// <summary>Skylight brightness the GI fill sees; 1 is the level's own ambient. Lifts outdoor and window-lit surfaces.</summary>
    public static readonly NumericCVar<float> SkyLight = Presets.Define(
        CVar.Float("r_sky_light", 3.0f, minimum: 0.0f, maximum: 16.0f,
            flags: CVarOptions.Archive,
            help: "Skylight brightness the GI fill sees; 1 is the level's own ambient. Lifts outdoor and window-lit surfaces."),
        "3", "1", "1", "1");

    /// <summary>Sun source intensity used to generate the atmospheric sky and its diffuse irradiance.</summary>
    public static readonly NumericCVar<float> AtmosphereSunScale = Presets.Define(
        CVar.Float("r_atmosphere_sun_scale", 1.0f, minimum: 0.0f, maximum: 16.0f,
            flags: CVarOptions.Archive,
            help: "Sun source intensity used to generate the atmospheric sky and its diffuse irradiance."),
        "1", "7", "7", "7");

    /// <summary>How much of the moon's light the night sky scatters, which is what fills a night's shadows.</summary>
    public static readonly NumericCVar<float> NightSkyScale = Presets.Define(
        CVar.Float("r_night_sky", 0.02f, minimum: 0.0f, maximum: 1.0f,
            flags: CVarOptions.Archive,
            help: "How much of the moon's light the night sky scatters, which is what fills a night's shadows."),
        "0.02", "1", "1", "1");

    /// <summary>A mission's own multiple of <see cref="Moonlight"/>; not a setting.</summary>
    public static readonly NumericCVar<float> MissionMoonlight = CVar.Float(
        name: "r_mission_moonlight",
        defaultValue: 1f,
        minimum: 0f,
        maximum: 8f,
        flags: CVarOptions.None,
        help: "The running mission's own multiple of r_moonlight; not a setting.");

    /// <summary>A mission's own multiple of <see cref="NightSkyScale"/>; not a setting.</summary>
    public static readonly NumericCVar<float> MissionNightSky = CVar.Float(
        name: "r_mission_night_sky",
        defaultValue: 1f,
        minimum: 0f,
        maximum: 8f,
        flags: CVarOptions.None,
        help: "The running mission's own multiple of r_night_sky; not a setting.");

    /// <summary>The night sky's own faint glow, which lights a moonless night. 0 is off.</summary>
    public static readonly NumericCVar<float> NightAirglow = Presets.Define(
        CVar.Float("r_night_airglow", 0.0005f, minimum: 0.0f, maximum: 1.0f,
            flags: CVarOptions.Archive,
            help: "The night sky's own faint glow, which lights a moonless night. 0 is off."),
        "0.0005", "0.0005", "0.0005", "0.0005");

    /// <summary>A mission's own multiple of <see cref="NightAirglow"/> at full night; not a setting.</summary>
    public static readonly NumericCVar<float> MissionNightGlow = CVar.Float(
        name: "r_mission_night_glow",
        defaultValue: 1f,
        minimum: 0f,
        maximum: 32f,
        flags: CVarOptions.None,
        help: "The running mission's own multiple of r_night_airglow at full night; not a setting.");

    /// <summary>Draw the stars, the Milky Way and the moon's disc in a night sky.</summary>
    public static readonly BoolCVar Stars = Presets.Define(
        CVar.Bool("r_stars", false,
            flags: CVarOptions.Archive,
            help: "Draw the stars, the Milky Way and the moon's disc in a night sky."),
        "0", "1", "1", "1");

    /// <summary>How strongly the moon lights the world; 0 leaves only the night sky's fill. A mission's look may scale it.</summary>
    public static readonly NumericCVar<float> Moonlight = Presets.Define(
        CVar.Float("r_moonlight", 0.1f, minimum: 0.0f, maximum: 8.0f,
            flags: CVarOptions.Archive,
            help: "How strongly the moon lights the world; 0 leaves only the night sky's fill. A mission's look may scale it."),
        "0.1", "4", "4", "4");

    /// <summary>How bright the moon's disc and halo are drawn; 0 hides it. Does not change the moonlight.</summary>
    public static readonly NumericCVar<float> MoonBrightness = Presets.Define(
        CVar.Float("r_moon_brightness", 1f, minimum: 0.0f, maximum: 4.0f,
            flags: CVarOptions.Archive,
            help: "How bright the moon's disc and halo are drawn; 0 hides it. Does not change the moonlight."),
        "1", "1", "1", "1");

    /// <summary>
    /// This product is not clamped to r_night_sky's maximum of 1. The preset value 1 times a
    /// mission multiple of 8 gives 8, while the minimal preset's 0.02 times 1 gives 0.02. A mission
    /// multiple of 0 removes the night-sky fill whatever the setting.
    /// </summary>
    public static float EffectiveNightSky => NightSkyScale.Value * MissionNightSky.Value;
    /// <summary>
    /// Likewise unclamped: r_moonlight 4 times r_mission_moonlight 8 gives 32, above r_moonlight's
    /// own maximum of 8. EffectiveAirglow clamps nightfall, so values outside 0 to 1 never push the
    /// multiple past either end. With airglow at 0.0005, r_mission_night_glow at 32 and nightfall
    /// at 0.5, the result is 0.0005 × (1 + 31 × 0.5) = 0.00825. A mission glow of 0 fades the
    /// airglow to 0 at full night.
    /// </summary>
    public static float EffectiveMoonlight => Moonlight.Value * MissionMoonlight.Value;

    /// <summary>
    /// The night sky's own glow for the current night: <see cref="NightAirglow"/>, with its multiple moving from 1
    /// towards <see cref="MissionNightGlow"/> as <paramref name="nightfall"/> goes from 0 to 1.
    /// </summary>
    public static float EffectiveAirglow(float nightfall)
        => NightAirglow.Value * (1f + (MissionNightGlow.Value - 1f) * Math.Clamp(nightfall, 0f, 1f));
}
