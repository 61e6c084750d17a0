using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// Console variables for the surface cache GI.
/// </summary>
[CVarContainer]
public static class SurfaceCacheCVars
{
    /// <summary>
    /// Each preset-defined variable passes four preset strings, presumably lowest to highest
    /// quality.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>Traced bounce strength; 1 is physical.</summary>
    public static readonly NumericCVar<float> GiBounce = Presets.Define(
        CVar.Float("r_gi_bounce", 1.0f, 0.0f, 4.0f, CVarOptions.Archive,
            help: "Traced bounce strength off the surface cache. 1 is physical; lower gives a sparser, darker bounce."),
        "1", "1", "1", "1");

    /// <summary>Frames the whole GI cache is swept in slices over, so
    /// far-field surfaces stay lit correctly. 0 disables the far refresh.</summary>
    public static readonly NumericCVar<int> GiFarRefresh = Presets.Define(
        CVar.Int("r_gi_far_refresh", 128, minimum: 0, maximum: 4096, CVarOptions.Archive,
            help: "Slices the whole GI cache is refreshed in, one a frame, so far surfaces stay lit correctly. 0 is off."),
        "0", "256", "128", "128");

    /// <summary>How far from the camera the surface cache keeps refreshing;
    /// beyond it a surface's lighting is left where it last was. 0 refreshes
    /// the whole level every pass.</summary>
    public static readonly NumericCVar<float> GiCacheRadius = Presets.Define(
        CVar.Float("r_gi_cache_radius", 60.0f, minimum: 0.0f, maximum: 4000.0f,
            help: "How far from the camera the surface cache keeps refreshing. 0 refreshes the whole level."),
        "60", "60", "60", "60");

    /// <summary>Frames the surface-cache relight spreads its tiles over, so
    /// the cost per frame is flat. Higher is cheaper per frame but a change
    /// in lighting shows up that many frames late.</summary>
    public static readonly NumericCVar<int> GiAmortize = Presets.Define(
        CVar.Int("r_gi_amortize", 12, minimum: 2, maximum: 48, CVarOptions.Archive,
            help: "Frames the surface-cache relight spreads its tiles across; higher is cheaper per frame, lags more."),
        "12", "48", "32", "24");

    /// <summary>Fewest surface-cache tiles one amortised GI slice carries,
    /// so a large active set still spreads over several frames rather than
    /// refreshing whole in one.</summary>
    public static readonly NumericCVar<int> GiMinSlice = CVar.Int("r_gi_min_slice", 1024, minimum: 64, maximum: 65536, CVarOptions.Developer,
        help: "Fewest surface-cache tiles per amortised GI slice. Lower spreads the work evenly; higher is more efficient.");

    /// <summary>Bounces the surface cache converges at load, so a level
    /// opens already lit rather than filling in over a second.</summary>
    public static readonly NumericCVar<int> GiConverge = Presets.Define(
        CVar.Int("r_gi_converge", 8, minimum: 0, maximum: 32, CVarOptions.Archive,
            help: "Bounces folded into the surface cache at load, so a level opens lit rather than filling in."),
        "0", "8", "8", "8");

    /// <summary>Frames the surface-cache relight converges over. Fewer
    /// frames let a source's cards brighten within a couple of refresh
    /// sweeps, so switching a source on or off reads as immediate.</summary>
    public static readonly NumericCVar<int> GiTemporalFrames = Presets.Define(
        CVar.Int("r_gi_temporal_frames", 8, minimum: 1, maximum: 64, CVarOptions.Archive,
            help: "Frames the surface-cache relight converges over; higher is steadier, adapts slower."),
        "8", "16", "24", "32");

    // ---- cards ----

    /// <summary>Advanced: capture the level's own geometry as lit
    /// surfaces so light can bounce off surfaces the camera does not see.
    /// Off by default.</summary>
    public static readonly BoolCVar SurfaceCache = Presets.Define(
        CVar.Bool("r_cards", false, CVarOptions.Archive,
            help: "Capture every model's surface so light can bounce off geometry the camera cannot see."),
        "0", "1", "1", "1");

    /// <summary>Texels of card per world unit of surface.</summary>
    public static readonly NumericCVar<float> SurfaceCacheDensity = Presets.Define(
        CVar.Float("r_cards_density", 8f, minimum: 1f, maximum: 64f, CVarOptions.Archive,
            help: "Texels of card per world unit of surface."),
        "8", "12", "18", "23.05");

    /// <summary>Directory the captured card atlas is written to as PNGs for
    /// review. Empty disables the dump.</summary>
    public static readonly StringCVar SurfaceCacheDump = CVar.Text("r_cards_dump", string.Empty, CVarOptions.Developer,
        help: "Directory to write the captured card atlas to as PNGs; empty writes none.");

    /// <summary>Diagnostic: replaces the lighting output with an internal
    /// quantity so a broken frame can be bisected rather than argued about.
    /// 0 none, 1 trace start hit count, 2 world position, 3 world normal,
    /// 4 trace outcome, 5 card index self-test.</summary>
    public static readonly NumericCVar<int> SurfaceCacheProbe = CVar.Int("r_cards_probe", 0, minimum: 0, maximum: 5, CVarOptions.Developer,
        help: "Diagnostic the card lighting writes instead of light: 0 none, 1 trace start, 2 position, 3 normal, 4 trace outcome, 5 card index self-test.");

    /// <summary>The bounce lift: a diffuse-only colour boost for bounced
    /// light. LOWER raises it; 1 is off.</summary>
    public static readonly NumericCVar<float> GlobalIlluminationBoost = Presets.Define(
        CVar.Float("r_gi_boost", 0.8f, minimum: 0.1f, maximum: 1.0f, CVarOptions.Archive,
            help: "Diffuse colour boost for bounced light: LOWER lifts dark surfaces so interiors carry more indirect. 1 is off."),
        "0.8", "1", "1", "1");
}
