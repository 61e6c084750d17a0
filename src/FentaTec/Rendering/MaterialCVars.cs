using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// Material-side controls, registered beside the renderer that applies them.
/// </summary>
[CVarContainer]
public static class MaterialCVars
{
    /// <summary>
    /// Shared registry that each preset-bound control below is defined against; the two plain Bool
    /// controls bypass it and hold their value across preset changes. Only the third preset raises
    /// material detail, to 0.25, while the other three presets leave the maps ignored at 0. Floor
    /// gloss goes from a neutral 1 on the lowest preset to a matte 1.25 on the rest. Anisotropy
    /// steps 1, 4, 8, 16, so the lowest preset disables it because 1 means off. Point mips are on
    /// only in the lowest preset, and a change to it reaches only textures loaded afterwards, so
    /// textures already loaded keep their old sampling until they reload. Hashed alpha stays off in
    /// every preset, so only an explicit setting turns on dithered cut-out edges.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// How strongly derived normal and roughness maps are applied; 0 ignores them, 1 is the map.
    /// </summary>
    public static readonly NumericCVar<float> MaterialDetail =
        Presets.Define(CVar.Float("r_material_detail", 0f, 0f, 2f, CVarOptions.Archive,
            "How strongly derived normal and roughness maps are applied; 0 ignores them, 1 is the map."),
            "0", "0", "0.25", "0");

    /// <summary>
    /// Roughness multiplier for up-facing surfaces only. 1.0 leaves floors as they are;
    /// below 1 lifts the gloss, above 1 pushes the floor matte.
    /// </summary>
    public static readonly NumericCVar<float> FloorGloss =
        Presets.Define(CVar.Float("r_floor_gloss", 1f, 0.05f, 2f, CVarOptions.Archive,
            "Roughness multiplier for up-facing surfaces: below 1 floors gloss, above 1 they go matte. 1 is off."),
            "1", "1.25", "1.25", "1.25");

    /// <summary>
    /// Whether the <c>textures/</c> override folder advertises anything to the texture
    /// manager.
    /// </summary>
    /// <remarks>
    /// Off and the overrides folder surfaces nowhere below, so a level shows what the
    /// game itself holds.
    /// </remarks>
    public static readonly BoolCVar OverridesEnabled =
        CVar.Bool("r_overrides", true, CVarOptions.None,
            "Whether the overrides folder is used; off shows the game's own assets. Not saved.");

    /// <summary>
    /// Whether derived normal, roughness and metal maps are applied.
    /// </summary>
    public static readonly BoolCVar MaterialDetailEnabled =
        CVar.Bool("r_pbr", true, CVarOptions.None,
            "Whether derived normal/roughness/metal maps are applied. Not saved.");

    /// <summary>
    /// The cut-out treatment. Off keeps a hard alpha test; on dithers cut-out edges and lets
    /// the temporal resolve average them.
    /// </summary>
    public static readonly BoolCVar HashedAlpha =
        Presets.Define(CVar.Bool("r_alpha_hash", false, CVarOptions.Archive,
            "Dither cut-out edges and let the temporal resolve average them, instead of a hard alpha test."),
            "0", "0", "0", "0");

    /// <summary>
    /// Anisotropic filtering ratio for the texture manager's samplers.
    /// </summary>
    /// <remarks>
    /// This is the knob that decides how sharp floors hold their grain into the distance.
    /// </remarks>
    public static readonly NumericCVar<int> Anisotropy =
        Presets.Define(CVar.Int("r_anisotropy", 8, 1, 16, CVarOptions.Archive,
            "Anisotropic filtering ratio; 1 is off. Mostly decides how sharp the ground stays into the distance."),
            "1", "4", "8", "16");

    /// <summary>
    /// Whether textures are sampled on their nearest mip level instead of blended across two.
    /// </summary>
    /// <remarks>
    /// Applies to textures loaded afterwards.
    /// </remarks>
    public static readonly BoolCVar PointMips =
        Presets.Define(CVar.Bool("r_mip_point", false, CVarOptions.Archive,
            "Take each texture's nearest mip level instead of blending two, as the original does. Applies to textures loaded afterwards."),
            "1", "0", "0", "0");
}
