using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
///     The switches behind the hardware ray tracing path, kept apart from the rendering ones so
///     that turning ray tracing off changes nothing about how everything else draws.
/// </summary>
[CVarContainer]
public static class RayTracingCVars
{
    /// <summary>
    /// The registry attaches the four trailing values to each cvar, one per graphics preset from
    /// lowest to highest.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// Every preset turns hardware tracing on, so lowering the preset never falls back to the
    /// distance field path.
    /// </summary>
    public static readonly BoolCVar HardwareRayTracing = Presets.Define(CVar.Bool(
        "r_rt", true,
        help:
        "Trace with the hardware ray query (1) or the software distance field (0). Toggle live to compare."),
        "1", "1", "1", "1");

    /// <summary>Which shadows take the traced value rather than the cascaded map.</summary>
    public static readonly BoolCVar TracedSunShadows = Presets.Define(CVar.Bool(
        "r_rt_shadows", true,
        help:
        "Trace the sun's shadow rather than reading the cascaded map. Needs r_rt; toggle live to compare."),
        "1", "1", "1", "1");

    /// <summary>
    /// Like r_rt_shadows, this only has an effect while r_rt is on, and no preset ever turns it
    /// off.
    /// </summary>
    public static readonly BoolCVar TracedLampShadows = Presets.Define(CVar.Bool(
        "r_rt_lights", true,
        help:
        "Trace the lamps' shadow so they cannot light through off-screen walls. Needs r_rt; toggle live."),
        "1", "1", "1", "1");

    public static readonly BoolCVar TracedReflections = Presets.Define(CVar.Bool(
        "r_rt_reflections", true,
        help:
        "Trace reflections against the world for what the screen cannot show. Needs r_rt; toggle live."),
        "1", "1", "1", "1");

    /// <summary>
    /// Off on the lowest preset only. Archived, so a value set by hand is written to the saved
    /// config.
    /// </summary>
    public static readonly BoolCVar DistanceFields = Presets.Define(CVar.Bool(
        "r_sdf", false,
        CVarOptions.Archive,
        "Bake the level's signed distance fields and keep clipmaps of them around the camera."),
        "0", "1", "1", "1");

    /// <summary>
    /// Kept within 8 to 128. The top two presets raise it to 40 and 46 voxels along the longest
    /// axis.
    /// </summary>
    public static readonly NumericCVar<int> DistanceFieldResolution = Presets.Define(CVar.Int(
        "r_sdf_resolution", 32, minimum: 8, maximum: 128,
        CVarOptions.Archive,
        "Voxels along the longest axis of each model's distance field."),
        "32", "32", "40", "46");

    /// <summary>Whether a freshly built clipmap is read back against the exact one. The clipmap is
    /// meant to land within about one voxel at its finest level, and there is nothing in the GPU
    /// path to show how far off it is; this is the number that decides whether the trace hits and
    /// misses by more than a voxel. It walks every voxel of every level and holds two full copies
    /// besides, so it is for the load that is being investigated, not for an ordinary one.</summary>
    public static readonly BoolCVar DistanceFieldValidate = CVar.Bool(
        "r_sdf_validate", false,
        CVarOptions.ReadOnly,
        "After a load, compare the built clipmap against the exact field and report the difference.");

    /// <summary>
    /// The lowest preset sets 0 metres, so no geometry behind or beside the camera enters the
    /// traced world there. Allowed range is 0 to 4000.
    /// </summary>
    public static readonly NumericCVar<float> TracedWorldRadius = Presets.Define(CVar.Float(
        "r_rt_world_radius", 300f, minimum: 0f, maximum: 4000f,
        CVarOptions.Archive,
        "How far behind or beside the camera geometry still enters the traced world, in metres."),
        "0", "150", "300", "300");

    /// <summary>The screen size, in degrees, below which a model leaves the traced world for the
    /// crude one. Higher sends more models to the crude distance fields: cheaper to march, a
    /// blobbier silhouette. Lower keeps more triangles, and with them the shape.</summary>
    public static readonly NumericCVar<float> TracedWorldAngle = Presets.Define(CVar.Float(
        "r_rt_world_angle", 1f, minimum: 0.01f, maximum: 45f,
        CVarOptions.Archive,
        "Projected angle, in degrees, under which distant geometry is left out of the traced world."),
        "1", "1", "1", "1");
}
