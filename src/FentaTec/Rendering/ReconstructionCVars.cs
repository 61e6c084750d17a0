using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
///     The picture quality switches, shared by every render backend. They are plain settings
///     rather than game state: they change how a frame is estimated, never the world in it.
/// </summary>
[CVarContainer]
public static class ReconstructionCVars
{
    /// <summary>
    /// The four values after each cvar below are its preset values, lowest first; cvars built
    /// without Define have no preset values.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    public static readonly NumericCVar<float> RenderScale = Presets.Define(CVar.Float(
        "r_scale", 1f, 0.5f, 2f,
        CVarOptions.Archive,
        help:
        "Render resolution as a fraction of the window: below 1 is faster, above 1 is supersampled."),
        "1", "0.7", "0.85", "1");

    /// <summary>
    /// The lowest preset sets 0, so the temporal pass there does not hold on to sub-pixel geometry
    /// at all.
    /// </summary>
    public static readonly NumericCVar<float> ThinGeometry = Presets.Define(CVar.Float(
        "r_thin_geometry", 0.75f, 0f, 1f,
        CVarOptions.Archive,
        help: "How strongly the temporal pass holds on to sub-pixel geometry such as fence wire."),
        "0", "0.75", "0.75", "0.75");

    public static readonly NumericCVar<float> TemporalHistorySamples = Presets.Define(CVar.Float(
        "r_upscale_samples", 32f, 1f, 256f,
        help: "How many frames' worth of samples each temporal history texel may accumulate."),
        "32", "32", "32", "32");

    /// <summary>
    /// 0 picks automatically: 1 at native resolution, 2 when upscaling. Every preset leaves it on
    /// auto.
    /// </summary>
    public static readonly NumericCVar<int> UpscaleHistory = Presets.Define(CVar.Int(
        "r_upscale_history", 0, minimum: 0, maximum: 2,
        CVarOptions.Archive,
        "Temporal upscaler history per rendered pixel: 0 = auto (1 at native, 2 when upscaling), 1 or 2 to force."),
        "0", "0", "0", "0");

    /// <summary>
    /// 1 takes the whole pixel from this frame, which turns temporal AA off. That is the default
    /// and the lowest preset; the others keep 0.1, a tenth from the current frame.
    /// </summary>
    public static readonly NumericCVar<float> TemporalFeedback = Presets.Define(CVar.Float(
        "r_taa", 1f, 0.02f, 1f,
        CVarOptions.Archive,
        help: "Temporal anti-aliasing: share of the pixel taken from this frame. 1 turns it off."),
        "1", "0.1", "0.1", "0.1");

    /// <summary>
    /// Higher presets sharpen more, at 0.7, because they also run temporal AA at a feedback of 0.1,
    /// which blurs through resampling.
    /// </summary>
    public static readonly NumericCVar<float> TemporalSharpening = Presets.Define(CVar.Float(
        "r_taa_sharpen", 0.25f, 0f, 1f,
        CVarOptions.Archive,
        help: "How much of the temporal history's resampling blur is sharpened back out."),
        "0.25", "0.7", "0.7", "0.7");

    /// <summary>
    ///     Whether the picture is NVIDIA DLSS reconstructed, and at which quality preset. This is
    ///     the switch to reach for: any setting but off replaces the engine's own temporal
    ///     upscaler while it runs, and <c>dlaa</c> keeps the picture at native resolution too.
    /// </summary>
    public static readonly EnumCVar<DlssQuality> DlssQualityMode = CVar.Choice<DlssQuality>(
        "r_dlss_quality", DlssQuality.Off,
        CVarOptions.Archive,
        "DLSS: off runs the engine's own upscaler at r_scale; dlaa renders at native resolution, quality/balanced/performance/ultraperformance below it. Replaces r_scale while DLSS runs.");

    /// <summary>
    ///     Swap DLSS's own denoiser for its ray reconstruction pass.
    /// </summary>
    public static readonly BoolCVar RayReconstruction = CVar.Bool(
        "r_ray_reconstruction", false,
        CVarOptions.Archive,
        "DLSS ray reconstruction: denoise the traced lighting inside DLSS (needs r_dlss_quality on and hardware ray tracing).");

    /// <summary>
    ///     Legacy single switch for both features, predating the split above into two cvars. A
    ///     saved custom config written before then still names this one: when it lists it,
    ///     <see cref="DlssQualityMode" /> and <see cref="RayReconstruction" /> are filled in from
    ///     it and the stored values discarded, so a restart reads back the same picture the old
    ///     cvar described. Defaults and graphics presets are read from the new cvars alone and
    ///     never write this one back, so nothing else reads it.
    /// </summary>
    public static readonly EnumCVar<ReconstructionKind> Reconstruction = CVar.Choice(
        "r_reconstruction", ReconstructionKind.Engine,
        CVarOptions.ReadOnly,
        "Legacy: engine, dlss or rayreconstruction, mapped onto r_dlss_quality and r_ray_reconstruction.");

    /// <summary>
    ///     DLSS frame generation: off, or the in-between frames it synthesises between real ones
    ///     to raise the frame rate. Needs RTX 40-series or a newer GPU.
    /// </summary>
    public static readonly EnumCVar<FrameGenerationMode> FrameGeneration = CVar.Choice(
        "r_frame_generation", FrameGenerationMode.Off,
        CVarOptions.Archive,
        "DLSS frame generation: off, or x2 to x6 frames on screen per rendered frame (RTX 40-series and newer).");

    /// <summary>
    ///     NVIDIA Reflex: what it does about the delay between sampling the mouse and the picture
    ///     reaching the screen. Off leaves the queueing wherever the driver puts it; <c>on</c>
    ///     holds each frame back to where it can begin without waiting on the GPU, keeping a frame
    ///     in hand for the CPU to record into while the GPU is still on the last one;
    ///     <c>boost</c> additionally keeps the clocks up between frames, where a driver that
    ///     sleeps them answers by starting every frame late. Needs an RTX GPU and the runtime's
    ///     library next to the executable.
    /// </summary>
    public static readonly EnumCVar<LowLatencyMode> LowLatency = CVar.Choice(
        "r_low_latency", LowLatencyMode.Off,
        CVarOptions.Archive,
        "NVIDIA Reflex low latency: off, on, or boost (also keeps the GPU clocked up).");

    /// <summary>
    ///     Cap the frame rate through NVIDIA Reflex. Zero for no cap.
    /// </summary>
    public static readonly NumericCVar<int> FrameLimit = CVar.Int(
        "r_frame_limit", 0, 0, 1000,
        CVarOptions.Archive,
        "Cap the frame rate through NVIDIA Reflex, in frames per second. 0 for no cap. Needs the NVIDIA runtime.");

    /// <summary>
    /// Default on: the picture is interpolated without the interface, and the interface is drawn
    /// back over it afterwards.
    /// </summary>
    public static readonly BoolCVar FrameGenerationUiRecomposition = CVar.Bool(
        "r_dlssg_ui_recomposition", true,
        CVarOptions.Archive,
        "DLSS frame generation: interpolate the picture without the interface and lay the interface back over it.");

    /// <summary>
    ///     Feed DLSS's ray reconstruction the raw one-ray diffuse and specular lighting instead of
    ///     the engine's own denoised lighting.
    /// </summary>
    public static readonly BoolCVar RayReconstructionRaw = CVar.Bool(
        "r_rr_raw", true,
        CVarOptions.ReadOnly,
        "DLSS ray reconstruction: feed it the raw one-ray-a-pixel lighting (on, as NVIDIA intends) or the engine's own denoised lighting (off, to tell its reconstruction apart from its denoising).");

    /// <summary>
    ///     Show one of DLSS ray reconstruction's own inputs instead of its output, to check what
    ///     the pass is being fed: 1 is the denoiser's diffuse albedo, 2 its specular albedo, 3
    ///     the normal and roughness it reads, 4 the colour before transparency is blended over it.
    ///     Only on DLAA, where these textures are the same size as the frame.
    /// </summary>
    public static readonly NumericCVar<int> RayReconstructionGuideView = CVar.Int(
        "r_rr_guide_view", 0, 0, 4,
        CVarOptions.ReadOnly,
        "Show a DLSS ray reconstruction input instead of its output: 1 diffuse albedo, 2 specular albedo, 3 normal and roughness, 4 colour before transparency. DLAA only (the input and output sizes must match).");

    /// <summary>
    ///     Force the interface layer and its composite even when no NVIDIA feature would otherwise
    ///     need them. The same picture comes out either way; this reaches the path that only runs
    ///     once a feature such as DLSS or NIS turns it on, so it stays exercisable afterwards.
    /// </summary>
    public static readonly BoolCVar InterfaceLayer = CVar.Bool(
        "r_ui_layer", false,
        CVarOptions.ReadOnly,
        "Draw the interface into its own layer and composite it over the picture even when no NVIDIA feature needs it.");

    /// <summary>
    ///     The effective picture reconstruction, which the separate upscale and ray reconstruction
    ///     cvars do not compose into on their own: turning
    ///     <see cref="RayReconstruction" /> on while <see cref="DlssQualityMode" /> is off still
    ///     leaves the upscale engine's own. The legacy
    ///     <see cref="Reconstruction" /> cvar keeps its old closed label so a restored config still
    ///     reads as it was left.
    /// </summary>
    public static ReconstructionKind Effective => DlssQualityMode.Value == DlssQuality.Off ? ReconstructionKind.Engine
        : RayReconstruction.Value ? ReconstructionKind.RayReconstruction
        : ReconstructionKind.Dlss;

    /// <summary>
    /// Runs once, before any field of the class is first used, so the handler exists before a saved
    /// config can write r_reconstruction.
    /// </summary>
    static ReconstructionCVars()
    {
        // A restored config written before the split still names `r_reconstruction`: when it is
        // listed, that config's answer is recorded into the two cvars it now drives, so the
        // picture a saved config asked for is the same one a restart reproduces. Defaults and
        // presets are read from the new cvars alone and never fire this.
        Reconstruction.Changed += (_, _) =>
        {
            // StoredValue is read rather than Value. The cvar is read-only, so only the stored
            // value carries what the config asked for.
            var kind = Reconstruction.StoredValue;
            // Engine means DLSS off. Returning here leaves RayReconstruction as it was; Effective
            // ignores it anyway while DLSS is off.
            if (kind == ReconstructionKind.Engine)
            {
                DlssQualityMode.Value = DlssQuality.Off;
                return;
            }

            // Any other value leaves both new cvars untouched.
            if (kind is not (ReconstructionKind.Dlss or ReconstructionKind.RayReconstruction))
            {
                return;
            }

            // An existing quality choice is kept. Only an off setting is raised to Quality, so
            // that the legacy value still means DLSS is running.
            if (DlssQualityMode.Value == DlssQuality.Off)
            {
                DlssQualityMode.Value = DlssQuality.Quality;
            }

            // Dlss sets this false and RayReconstruction sets it true, so the legacy value fully
            // decides this cvar.
            RayReconstruction.Value = Reconstruction.StoredValue == ReconstructionKind.RayReconstruction;
        };
    }
}
