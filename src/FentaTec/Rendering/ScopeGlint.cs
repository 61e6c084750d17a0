/*
 * Declares a screen-space scope glint value and the settings container for the screen probe gather
 * and the radiance cache. Each archived setting is built with CVar and passed to Presets.Define
 * along with four preset value strings, which registers it with the default graphics preset
 * registry. The preset strings are text forms of each setting's value.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>A scope glint: its screen position, radius and strength.</summary>
public readonly record struct ScopeGlint(float X, float Y, float Radius, float Strength);

/// <summary>
/// The screen probe gather's and the radiance cache's cvars, each with its graphics preset values.
/// </summary>
[CVarContainer]
public static class ScreenGatherCVars
{
    /// <summary>
    /// Read on every access. The static field initialisers below all go through it, so every
    /// setting with preset values registers with the default registry.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// All four preset values equal the default, so switching presets leaves this ceiling at 10
    /// within its 0.1 to 1000 range.
    /// </summary>
    public static readonly NumericCVar<float> ScreenGatherMaxIntensity = Presets.Define<NumericCVar<float>>(CVar.Float(
        "r_screen_gi_max", 10f, 0.1f, 1000f,
        flags: CVarOptions.Archive,
        help: "Ceiling on a single screen GI ray's radiance as the eye sees it (after exposure); "
                     + "stops the gather feeding itself."),
        "10", "10", "10", "10");

    // Off by default.
    public static readonly NumericCVar<float> ScreenGather = Presets.Define<NumericCVar<float>>(CVar.Float(
        "r_screen_gi", 0f, 0f, 8f,
        flags: CVarOptions.Archive,
        help: "Strength of the screen probe gather's indirect light in the deferred fill. 0 is off."),
        "0", "1", "1", "1");

    // Turns the world-space radiance cache on.
    public static readonly NumericCVar<int> RadianceCache = Presets.Define<NumericCVar<int>>(CVar.Int(
        "r_radiance_cache", 0, 0, 1,
        flags: CVarOptions.Archive,
        help: "Update the world-space radiance cache and feed it to the indirect fill. "
                     + "Needs r_cards and r_sdf."),
        "0", "1", "1", "1");

    /// <summary>
    /// Every preset keeps the default of 3, three times the raw traced radiance that a value of 1
    /// gives.
    /// </summary>
    public static readonly NumericCVar<float> RadianceCacheScale = Presets.Define<NumericCVar<float>>(CVar.Float(
        "r_radiance_cache_scale", 3f, 0f, 8f,
        flags: CVarOptions.Archive,
        help: "Calibration on the radiance cache's bounce; 1 is the raw traced radiance."),
        "3", "3", "3", "3");

    public static readonly BoolCVar ScreenGatherTrace = Presets.Define<BoolCVar>(CVar.Bool(
        "r_screen_gi_trace", true, CVarOptions.Archive,
        help: "Trace on-screen geometry from the frame before falling back to the surface cache."),
        "1", "1", "1", "1");

    /// <summary>
    /// Clamped to 1..4. The second and fourth preset values re-trace every other frame, and the
    /// first and third re-trace every frame.
    /// </summary>
    public static readonly NumericCVar<int> ScreenGatherCadence = Presets.Define<NumericCVar<int>>(CVar.Int(
        "r_screen_gi_cadence", 1, 1, 4,
        flags: CVarOptions.Archive,
        help: "Frames between screen probe gather re-traces. 1 is every frame; higher is cheaper, fills in slower."),
        "1", "2", "1", "2");

    /// <summary>
    /// Only the second preset value narrows the denoise radius to 1 probe. The others keep the
    /// default of 2.
    /// </summary>
    public static readonly NumericCVar<int> ScreenGatherFilter = Presets.Define<NumericCVar<int>>(CVar.Int(
        "r_screen_gi_filter", 2, 0, 4,
        flags: CVarOptions.Archive,
        help: "Radius, in probes, of the screen probe gather's spatial denoise. 0 is off."),
        "2", "1", "2", "2");

    /// <summary>
    /// Only the first preset value keeps the 0.3 default. The other three set the threshold to 0.
    /// </summary>
    public static readonly NumericCVar<float> GlobalIlluminationLeakReject = Presets.Define<NumericCVar<float>>(CVar.Float(
        "r_gi_leak_reject", 0.3f, 0f, 1f,
        flags: CVarOptions.Archive,
        help: "Escape fraction under which a cache probe's sky is treated as a wall leak and dropped."),
        "0.3", "0", "0", "0");

    /// <summary>
    /// This setting skips Presets.Define, so it has no preset values. It carries only the Cheat
    /// flag, not Archive.
    /// </summary>
    public static readonly NumericCVar<int> GiSource = CVar.Int(
        "r_gi_source", 0, 0, 4,
        flags: CVarOptions.Cheat,
        help: "Diagnostic: keep one source of the screen GI: 0 all, 1 screen hits, "
                     + "2 surface-cache hits, 3 sky, 4 the surface cache itself.");
}
