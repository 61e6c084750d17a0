using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>The geometry pass's CVars; <c>r_world_cull</c> is the retail-parity knob.</summary>
[CVarContainer]
public static class GeometryCVars
{
    /// <summary>The registry holding the low, balanced, quality and high values of each CVar.</summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// The range is 0 to 1, and every preset keeps the default of 1, so changing presets never
    /// changes culling.
    /// </summary>
    public static readonly NumericCVar<int> WorldCull = Presets.Define(
        CVar.Int("r_world_cull", 1, 0, 1, CVarOptions.None,
            "Cull back faces of normal-bearing world meshes, as the original does; interior sectors remain two-sided."),
        "1", "1", "1", "1");

    // Terrain detail level: 0 derives it the way retail does, any other value
    // overrides it, and a higher value resolves ground further away.
    public static readonly NumericCVar<int> TerrainDetail = Presets.Define(
        CVar.Int("r_terrain_detail", 0, 0, 600, CVarOptions.Archive, "How far terrain keeps subdividing; 0 derives it as retail does. Higher resolves ground further out."),
        "0", "220", "320", "450");

    // Default and minimum: 4096 cached chunks.
    private const int TerrainCacheDefault = 4096;

    /// <summary>
    /// The default is also the minimum, so the cache can never be set below 4096 chunks; the
    /// presets only raise it, up to 24576.
    /// </summary>
    public static readonly NumericCVar<int> TerrainCache = Presets.Define(
        CVar.Int("r_terrain_cache", TerrainCacheDefault, TerrainCacheDefault, 65536, CVarOptions.Archive, "How many terrain chunks stay uploaded. Sized to a whole turn, so turning back rebuilds nothing."),
        "4096", "8192", "12288", "24576");

    /// <summary>
    /// Smooth the nearest ground: 0 draws it exactly as the map stores it,
    /// 1 rounds it to a two-metre grid and 2 to a one-metre one. Visual only.
    /// </summary>
    public static readonly NumericCVar<int> TerrainSmooth = Presets.Define(
        CVar.Int("r_terrain_smooth", 2, 0, 2, CVarOptions.Archive, "Smooth the nearest ground: 0 draws it as stored, 1 a two-metre grid, 2 a one-metre grid. Visual only."),
        "2", "2", "2", "2");

    /// <summary>
    /// How much the smoothed ground rounds off the spikes in it, from 0 to 1:
    /// 0 passes through every ground height, 1 rounds them off. The default
    /// passes through every height. Visual only, like r_terrain_smooth.
    /// </summary>
    public static readonly NumericCVar<float> TerrainSmoothRelax = Presets.Define(
        CVar.Float("r_terrain_smooth_relax", 0f, 0, 1, CVarOptions.Archive, "How much the smoothed ground rounds off spikes: 0 passes through every ground height, 1 rounds them off."),
        "0", "0", "0", "0");

    /// <summary>
    /// How far, in metres, the smoothed ground may move from the ground the
    /// player stands on. Visual only, like the smoothing it moderates.
    /// </summary>
    public static readonly NumericCVar<float> TerrainSmoothLimit = Presets.Define(
        CVar.Float("r_terrain_smooth_limit", 0.3f, 0, 2, CVarOptions.Archive, "The furthest the smoothed ground may move from the ground the player stands on, in metres."),
        "0.3", "0.3", "0.3", "0.3");

    /// <summary>
    /// GPU visibility queries over terrain batch pages (r_terrain_occlusion).
    /// Off by default: in sparse scenes querying can cost more than it saves.
    /// </summary>
    public static readonly BoolCVar TerrainOcclusion = Presets.Define(
        CVar.Bool("r_terrain_occlusion", false, CVarOptions.Archive, "Cull fully hidden terrain batch pages with asynchronous GPU visibility queries. Opt-in because sparse scenes can cost more to query than they save."),
        "0", "0", "0", "1");

    /// <summary>
    /// Draw the original's ground a texture and a pass at a time, as the
    /// original does. Off draws the ground chunk by chunk.
    /// </summary>
    public static readonly BoolCVar TerrainArena = CVar.Bool("r_terrain_arena", true, CVarOptions.None, "Draw the original's ground a texture and a pass at a time, as the original does. Off draws it chunk by chunk.");

    /// <summary>GPU visibility queries over placed objects (r_world_occlusion); off restores draw-everything.</summary>
    public static readonly BoolCVar WorldOcclusion = Presets.Define(
        CVar.Bool("r_world_occlusion", true, CVarOptions.Archive, "Cull placed objects hidden behind walls and hills with asynchronous GPU visibility queries."),
        "1", "1", "1", "1");

}
