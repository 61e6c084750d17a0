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
        CVar.Float("r_sun_angle", 0.5357f, min: 0f, max: 10f,
            options: CVarOptions.Graphics,
            description: "The sun's angular diameter in degrees; 0 makes it a point and its shadows hard-edged."),
        minimal: "0.5357", low: "0.5357", medium: "0.5357", high: "0.5357");

    /// <summary>How many frames the traced sun shadow is averaged over; 1 disables the averaging.</summary>
    public static readonly NumericCVar<float> ShadowAccumulate = Presets.Define(
        CVar.Float("r_shadow_accumulate", 16f, min: 1f, max: 64f,
            options: CVarOptions.Graphics,
            description: "How many frames the traced sun shadow is averaged over; 1 disables the averaging."),
        minimal: "1", low: "8", medium: "16", high: "16");

    /// <summary>Sun shadow map resolution per cascade; 0 turns shadows off.</summary>
    public static readonly NumericCVar<int> Shadows = Presets.Define(
        CVar.Int("r_shadows", 2048, min: 0, max: 4096,
            options: CVarOptions.Graphics,
            description: "Sun shadow map resolution per cascade; 0 turns shadows off. Cost is per cascade and quadratic."),
        minimal: "0", low: "1024", medium: "2048", high: "4096");

    /// <summary>How many shadow cascades the view distance is split across.</summary>
    public static readonly NumericCVar<int> ShadowCascades = Presets.Define(
        CVar.Int("r_shadow_cascades", 3, min: 1, max: 4,
            options: CVarOptions.Graphics,
            description: "How many shadow cascades the view distance is split across."),
        minimal: "1", low: "2", medium: "3", high: "4");

    /// <summary>How far from the camera sun shadows are drawn, in metres.</summary>
    public static readonly NumericCVar<float> ShadowDistance = Presets.Define(
        CVar.Float("r_shadow_distance", 220f, min: 20f, max: 1000f,
            options: CVarOptions.Graphics,
            description: "How far from the camera sun shadows are drawn, in metres."),
        minimal: "220", low: "150", medium: "220", high: "150");

    /// <summary>
    /// Reach in metres of the screen-space contact shadow ray, which draws shadows the shadow map
    /// is too coarse to hold; 0 turns it off.
    /// </summary>
    public static readonly NumericCVar<float> ContactShadows = Presets.Define(
        CVar.Float("r_contact_shadows", 0.35f, min: 0f, max: 2f,
            options: CVarOptions.Graphics,
            description: "Reach in metres of the screen-space contact shadow ray; 0 turns it off."),
        minimal: "0", low: "0", medium: "0.35", high: "0.5");

    /// <summary>Shadow filter radius in texels. Above 1.5 a wider, slower kernel is used.</summary>
    public static readonly NumericCVar<float> ShadowSoftness = Presets.Define(
        CVar.Float("r_shadow_softness", 1f, min: 1f, max: 4f,
            options: CVarOptions.Graphics,
            description: "Shadow filter radius in texels. Above 1.5 a wider, slower kernel is used."),
        minimal: "1", low: "1", medium: "1.5", high: "3");

    /// <summary>Ambient occlusion: directions searched per pixel; 0 turns it off.</summary>
    public static readonly NumericCVar<int> AmbientOcclusion = Presets.Define(
        CVar.Int("r_ao", 0, min: 0, max: 8,
            options: CVarOptions.Graphics,
            description: "Ambient occlusion: directions searched per pixel; 0 turns it off."),
        minimal: "0", low: "4", medium: "6", high: "6");

    /// <summary>How far, in metres, one surface can shade another.</summary>
    public static readonly NumericCVar<float> AmbientOcclusionRadius = Presets.Define(
        CVar.Float("r_ao_radius", 1.5f, min: 0.05f, max: 16f,
            options: CVarOptions.Graphics,
            description: "How far, in metres, one surface can shade another."),
        minimal: "1.5", low: "1", medium: "1", high: "1");

    /// <summary>How deeply ambient occlusion darkens; 1 is the physical amount.</summary>
    public static readonly NumericCVar<float> AmbientOcclusionIntensity = Presets.Define(
        CVar.Float("r_ao_intensity", 1.2f, min: 0f, max: 4f,
            options: CVarOptions.Graphics,
            description: "How deeply ambient occlusion darkens; 1 is the physical amount."),
        minimal: "1.2", low: "1.2", medium: "1.2", high: "1.2");

    /// <summary>Screen-space bounced light: samples per direction; 0 turns it off.</summary>
    public static readonly NumericCVar<int> ScreenSpaceGi = Presets.Define(
        CVar.Int("r_ssgi", 0, min: 0, max: 8,
            options: CVarOptions.Graphics,
            description: "Screen-space bounced light: samples per direction; 0 turns it off."),
        minimal: "0", low: "0", medium: "0", high: "0");

    /// <summary>How strongly surfaces bounce their colour onto each other.</summary>
    public static readonly NumericCVar<float> ScreenSpaceGiIntensity = Presets.Define(
        CVar.Float("r_ssgi_intensity", 1f, min: 0f, max: 4f,
            options: CVarOptions.Graphics,
            description: "How strongly surfaces bounce their colour onto each other."),
        minimal: "1", low: "1", medium: "1", high: "1");
}
