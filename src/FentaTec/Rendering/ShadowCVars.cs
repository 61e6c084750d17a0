using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>The sun's shadows, ambient occlusion and screen-space bounced light.</summary>
[CVarContainer]
public static class ShadowCVars
{
    /// <summary>
    /// This is a property rather than a static field, so the Define calls in the field initialisers
    /// below never depend on field order. Each call reads GraphicsPresetRegistry.Default when it
    /// runs. Each Define pairs a console variable with its minimal, low, medium and high values,
    /// given as strings. A preset's value can differ from the variable's default. For example, r_ao
    /// defaults to 0, but low sets it to 4. The cost of r_shadows grows with the square of the
    /// resolution, multiplied by the cascade count. The high preset is 4 × 4096² ≈ 67.1M texels,
    /// and medium is 3 × 2048² ≈ 12.6M, so high costs about 5.3 times as much. Preset distances do
    /// not rise with quality: high draws sun shadows to 150 m, while medium draws them to 220 m.
    /// The extra cascades and resolution on high are spread over a shorter range.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>The sun's angular diameter in degrees: 0 makes it a point and its shadows hard-edged.</summary>
    public static readonly NumericCVar<float> SunAngle = Presets.Define(
        CVar.Float("r_sun_angle", 0.5357f, minimum: 0f, maximum: 10f,
            flags: CVarOptions.Archive,
            help: "The sun's angular diameter in degrees; 0 makes it a point and its shadows hard-edged."),
        "0.5357", "0.5357", "0.5357", "0.5357");

    /// <summary>How many frames the traced sun shadow is averaged over; 1 disables the averaging.</summary>
    public static readonly NumericCVar<float> ShadowAccumulate = Presets.Define(
        CVar.Float("r_shadow_accumulate", 16f, minimum: 1f, maximum: 64f,
            flags: CVarOptions.Archive,
            help: "How many frames the traced sun shadow is averaged over; 1 disables the averaging."),
        "1", "8", "16", "16");

    /// <summary>Sun shadow map resolution per cascade; 0 turns shadows off.</summary>
    public static readonly NumericCVar<int> Shadows = Presets.Define(
        CVar.Int("r_shadows", 2048, minimum: 0, maximum: 4096,
            flags: CVarOptions.Archive,
            help: "Sun shadow map resolution per cascade; 0 turns shadows off. Cost is per cascade and quadratic."),
        "0", "1024", "2048", "4096");

    /// <summary>How many shadow cascades the view distance is split across.</summary>
    public static readonly NumericCVar<int> ShadowCascades = Presets.Define(
        CVar.Int("r_shadow_cascades", 3, minimum: 1, maximum: 4,
            flags: CVarOptions.Archive,
            help: "How many shadow cascades the view distance is split across."),
        "1", "2", "3", "4");

    /// <summary>How far from the camera sun shadows are drawn, in metres.</summary>
    public static readonly NumericCVar<float> ShadowDistance = Presets.Define(
        CVar.Float("r_shadow_distance", 220f, minimum: 20f, maximum: 1000f,
            flags: CVarOptions.Archive,
            help: "How far from the camera sun shadows are drawn, in metres."),
        "220", "150", "220", "150");

    /// <summary>
    /// Reach in metres of the screen-space contact shadow ray, which draws shadows the shadow map
    /// is too coarse to hold; 0 turns it off.
    /// </summary>
    public static readonly NumericCVar<float> ContactShadows = Presets.Define(
        CVar.Float("r_contact_shadows", 0.35f, minimum: 0f, maximum: 2f,
            flags: CVarOptions.Archive,
            help: "Reach in metres of the screen-space contact shadow ray; 0 turns it off."),
        "0", "0", "0.35", "0.5");

    /// <summary>Shadow filter radius in texels. Above 1.5 a wider, slower kernel is used.</summary>
    public static readonly NumericCVar<float> ShadowSoftness = Presets.Define(
        CVar.Float("r_shadow_softness", 1f, minimum: 1f, maximum: 4f,
            flags: CVarOptions.Archive,
            help: "Shadow filter radius in texels. Above 1.5 a wider, slower kernel is used."),
        "1", "1", "1.5", "3");

    /// <summary>Ambient occlusion: directions searched per pixel; 0 turns it off.</summary>
    public static readonly NumericCVar<int> AmbientOcclusion = Presets.Define(
        CVar.Int("r_ao", 0, minimum: 0, maximum: 8,
            flags: CVarOptions.Archive,
            help: "Ambient occlusion: directions searched per pixel; 0 turns it off."),
        "0", "4", "6", "6");

    /// <summary>How far, in metres, one surface can shade another.</summary>
    public static readonly NumericCVar<float> AmbientOcclusionRadius = Presets.Define(
        CVar.Float("r_ao_radius", 1.5f, minimum: 0.05f, maximum: 16f,
            flags: CVarOptions.Archive,
            help: "How far, in metres, one surface can shade another."),
        "1.5", "1", "1", "1");

    /// <summary>How deeply ambient occlusion darkens; 1 is the physical amount.</summary>
    public static readonly NumericCVar<float> AmbientOcclusionIntensity = Presets.Define(
        CVar.Float("r_ao_intensity", 1.2f, minimum: 0f, maximum: 4f,
            flags: CVarOptions.Archive,
            help: "How deeply ambient occlusion darkens; 1 is the physical amount."),
        "1.2", "1.2", "1.2", "1.2");

    /// <summary>Screen-space bounced light: samples per direction; 0 turns it off.</summary>
    public static readonly NumericCVar<int> ScreenSpaceGi = Presets.Define(
        CVar.Int("r_ssgi", 0, minimum: 0, maximum: 8,
            flags: CVarOptions.Archive,
            help: "Screen-space bounced light: samples per direction; 0 turns it off."),
        "0", "0", "0", "0");

    /// <summary>How strongly surfaces bounce their colour onto each other.</summary>
    public static readonly NumericCVar<float> ScreenSpaceGiIntensity = Presets.Define(
        CVar.Float("r_ssgi_intensity", 1f, minimum: 0f, maximum: 4f,
            flags: CVarOptions.Archive,
            help: "How strongly surfaces bounce their colour onto each other."),
        "1", "1", "1", "1");
}
