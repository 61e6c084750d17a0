using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// The post-processing chain's switches, each registered with the graphics presets so every
/// quality tier carries its own value.
/// </summary>
[CVarContainer]
public static class PostCVars
{
    /// <summary>
    /// Every setting below is registered with the default registry. A CVar defined without it gets
    /// no per-tier values.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// The four strings after each definition are that CVar's value for each quality tier, in the
    /// registry's tier order. They must parse within the CVar's own range.
    /// </summary>
    public static readonly NumericCVar<float> NightShift = Presets.Define(CVar.Float(
        "r_night_shift",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "How much a night's dim surfaces lose their colour to a cool night-vision blue. 0 is off."),
        "0", "1", "1", "1");

    /// <summary>
    /// The registered default is off, and only the last tier turns it on, at 0.5.
    /// </summary>
    public static readonly NumericCVar<float> MotionBlur = Presets.Define(CVar.Float(
        "r_motion_blur",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "How much of a frame's movement smears; a real shutter is open for part of a frame."),
        "0", "0", "0", "0.5");

    // The spatial edge pass. Zero is off. Spatial, so it settles the instant motion stops
    // instead of integrating.
    public static readonly NumericCVar<float> SpatialAa = Presets.Define(CVar.Float(
        "r_aa",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "Edge anti-aliasing strength; 0 turns it off. Spatial, so it never ghosts."),
        "0", "0", "0", "0");

    // The contrast below which a pixel is not treated as an edge, in the shader's own luma.
    // Kept above zero: at zero every pixel edge-tests and the pass degenerates into
    // unconditional blur rather than failing.
    public static readonly NumericCVar<float> SpatialAaThreshold = Presets.Define(CVar.Float(
        "r_aa_threshold",
        0.05f,
        0.005f,
        0.5f,
        CVarOptions.Archive,
        "Luminance contrast below which a pixel is not treated as an edge."),
        "0.05", "0.33", "0.33", "0.33");

    /// <summary>
    /// The upper bound is 2, not 1, so a tier may push bloom past its nominal full strength.
    /// </summary>
    public static readonly NumericCVar<float> Bloom = Presets.Define(CVar.Float(
        "r_bloom",
        0f,
        0f,
        2f,
        CVarOptions.Archive,
        "How much light spills out of the bright parts of the frame; 0 turns it off."),
        "0", "0.25", "0.35", "0.2");

    /// <summary>
    /// The registered default of 1 is kept only by the first tier; every other tier spills
    /// everything, from 0.
    /// </summary>
    public static readonly NumericCVar<float> BloomThreshold = Presets.Define(CVar.Float(
        "r_bloom_threshold",
        1f,
        0f,
        8f,
        CVarOptions.Archive,
        "The brightness a pixel has to pass before it spills; 0 spills everything."),
        "1", "0", "0", "0");

    /// <summary>
    /// 1 is the identity, and the range stays above zero down to 0.25, so contrast is never
    /// flattened out entirely.
    /// </summary>
    public static readonly NumericCVar<float> Contrast = Presets.Define(CVar.Float(
        "r_contrast",
        1f,
        0.25f,
        2f,
        CVarOptions.Archive,
        "Contrast, where 1 leaves the picture alone."),
        "1", "1.04", "1.06", "1");

    // Bounded at zero: a negative saturation inverts hue as well as removing it, so it is not
    // a colour someone asked for by turning a dial down.
    public static readonly NumericCVar<float> Saturation = Presets.Define(CVar.Float(
        "r_saturation",
        1f,
        0f,
        2f,
        CVarOptions.Archive,
        "Colour saturation, where 1 leaves the picture alone and 0 is greyscale."),
        "1", "1.05", "1.08", "1");

    public static readonly NumericCVar<float> Vignette = Presets.Define(CVar.Float(
        "r_vignette",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "How much the corners darken. Every lens does this; its absence reads as rendered."),
        "0", "0.25", "0.3", "0.4");

    /// <summary>
    /// The range stops at 0.2, and every tier leaves grain off.
    /// </summary>
    public static readonly NumericCVar<float> Grain = Presets.Define(CVar.Float(
        "r_grain",
        0f,
        0f,
        0.2f,
        CVarOptions.Archive,
        "Film grain, an artistic effect. Banding is handled by the resolve's own one-step dither."),
        "0", "0", "0", "0");

    /// <summary>
    /// Measured in pixels, so the same value gives a smaller fringe relative to the frame at higher
    /// resolutions.
    /// </summary>
    public static readonly NumericCVar<float> ChromaticAberration = Presets.Define(CVar.Float(
        "r_chromatic",
        0f,
        0f,
        8f,
        CVarOptions.Archive,
        "Lens colour fringing at the corners, in pixels. Zero in the middle however high it is."),
        "0", "0", "0.8", "0");

    /// <summary>
    /// This is the blend strength only. Which table is used comes from r_lut_table.
    /// </summary>
    public static readonly NumericCVar<float> ColourLookup = Presets.Define(CVar.Float(
        "r_lut",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "How much of the mission's authored colour grade to apply; 0 turns it off."),
        "0", "0.5", "0.75", "0");

    // Empty keeps the mission's own grade; a name loads Assets/luts/<name>.cube in its place.
    public static readonly StringCVar ColourLookupTable = CVar.Text(
        "r_lut_table",
        string.Empty,
        CVarOptions.Archive,
        "Load Assets/luts/<name>.cube instead of the mission's own grade. Empty uses the mission's.");

    /// <summary>
    /// Every tier except the first and last enables it, at modest strength.
    /// </summary>
    public static readonly NumericCVar<float> Sharpen = Presets.Define(CVar.Float(
        "r_sharpen",
        0f,
        0f,
        1f,
        CVarOptions.Archive,
        "Restores local contrast lost to temporal accumulation and upsampling."),
        "0", "0.1", "0.15", "0");

    /// <summary>
    /// Unlike most switches here, the registered default is on at 1, while the first tier turns it
    /// off.
    /// </summary>
    public static readonly NumericCVar<float> SunShafts = Presets.Define(CVar.Float(
        "r_sun_shafts",
        1f,
        0f,
        2f,
        CVarOptions.Archive,
        "How strongly light shafts radiate from the sun when it is on screen; 0 is off."),
        "0", "0.5", "0.8", "1");
}
