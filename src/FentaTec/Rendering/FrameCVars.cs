using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>The renderer's console variables: how a frame is produced, as distinct from what is lit.</summary>
[CVarContainer]
public static class FrameCVars
{
    /// <summary>
    /// Presets.Define attaches low, medium, high and ultra values to a variable; the variables
    /// built with CVar alone have no preset values and keep their own default under every preset.
    /// </summary>
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>Present synchronised to the display (the default: no tearing).</summary>
    public static readonly BoolCVar VSync = Presets.Define(
        CVar.Bool("r_vsync", true, CVarOptions.Archive, "Wait for the vertical blank when presenting. Off uncaps the frame rate and adds tearing."),
        "1", "1", "1", "1");

    /// <summary>Hor+ field of view on a wide screen: the height is kept at the original's 4:3 value and width grows with the aspect,
    /// so a 16:9 display sees more at the sides rather than stretching the same view (an upstream IGI1 port's fix). Render and aim. Default on.</summary>
    public static readonly BoolCVar WidescreenFieldOfView = CVar.Bool(
        "r_widescreen_fov", true, CVarOptions.Archive,
        "Hor+ field of view: a wide screen keeps the original's 4:3 view and sees more at the sides, unstretched.");

    /// <summary>Draws models at the original's own levels of detail: the coarser meshes past a distance, until anything smaller than a pixel is dropped.
    /// The game drew every model at its finest whatever the distance, which there cost it nothing and here would be the whole of the frame.</summary>
    public static readonly BoolCVar ModelLod = CVar.Bool(
        "r_model_lod", true, CVarOptions.None,
        "Draw models at the original's levels of detail, coarser with distance. Off draws every model at its finest.");

    /// <summary>How many times as far as the original's distances the coarser models keep their detail and are drawn at all.
    /// 3 is the default: the viewer doubled them to draw anything indoors, and with no crowds here, which is what the distances were for,
    /// a level renders solid to its far geometry at about 2.7 (measured), unlike the one the distances were set on, which runs only to about 2.2.
    /// 1 is the original's own; 4 also draws what the player could not get near.</summary>
    public static readonly NumericCVar<float> ModelLodReach = Presets.Define(
        CVar.Float("r_model_lod_reach", 3f, 1f, 16f, CVarOptions.Archive, "How many times as far as the original models keep their detail and are drawn at all (1 = the original's best)."),
        "2", "3", "3", "3");

    /// <summary>Draws the level behind the menu without the real-time work that would stall it: no GI chain, no shadows, no traces.</summary>
    public static readonly BoolCVar MenuBackdropLite = CVar.Bool(
        "r_menu_lite", true, CVarOptions.None, "Draw the level behind the menu without real-time GI, shadows or traces, so swapping it never stalls.");

    /// <summary>Smooth movement between fixed 30 Hz simulation ticks, and unfiltered IGI2 mouse aim.</summary>
    public static readonly BoolCVar SmoothPresentation = Presets.Define(
        CVar.Bool("r_smooth", true, CVarOptions.Archive, "Smooth movement between ticks and use unfiltered IGI2 mouse aim. Simulation stays 30 Hz."),
        "1", "1", "1", "1");

    /// <summary>Renders the scene offscreen in HDR and resolves it to the swapchain, so the whole frame can be tone-mapped and later post-processed.
    /// Off draws the scene straight to the swapchain the way the original did, which the interface layer presumes.</summary>
    public static readonly BoolCVar OffscreenScene = Presets.Define(
        CVar.Bool("r_hdr", true, CVarOptions.Archive, "Render the scene offscreen so it can be tone mapped and post-processed. Off is the original's own path."),
        "0", "1", "1", "1");

    /// <summary>Frames a level is warmed up for before it is revealed: drawn through the whole real pipeline, but with brightness held at zero,
    /// so the points light renderer's lazy pipeline compiles and every first-visit pool allocates behind a blackout and the frame you first see is a settled one.
    /// 45 is the default (about a second and a half): an uncovered level hitched on its first frame (measured, 0.95s in an opened room) with nothing behind it.
    /// 0 shows the level at once, which is what a minimum VRAM host sets to skip the cost.</summary>
    public static readonly NumericCVar<int> MissionWarmUp = Presets.Define(
        CVar.Int("r_mission_warmup", 45, 0, 240, CVarOptions.Archive, "Frames a level is drawn for, unseen, before it is revealed, so it appears settled."),
        "0", "45", "45", "45");

    /// <summary>Sample count for the forward path's multisampled colour and depth (0 off, 2-8: the 2x/4x/8x real MSAA modes).
    /// Scenes with alpha-tested geometry (foliage) enable sample-mask coverage when this is above 0, so foliage edges resolve
    /// smoothly instead of dithering: at 0 the silhouettes stay hard-edged (the wireframe's own diagnostic).</summary>
    public static readonly NumericCVar<int> MultiSampling = Presets.Define(
        CVar.Int("r_msaa", 4, 0, 8, CVarOptions.Archive, "Samples per pixel on the forward (r_hdr 0) path; off on the deferred path, where the temporal upscaler is the AA."),
        "0", "1", "1", "1");

    /// <summary>Draws the first-person model: its skeleton, 88 vertices for the player (the afm).
    /// Off by default while the first-person presentation is still being tuned: the body and hands are meant to appear only when something obstructs the view (a prop, or a rendered weapon body);
    /// what does show is the engine's own model, at the original's exact eye position.</summary>
    public static readonly BoolCVar PlayerBody = Presets.Define(
        CVar.Bool("r_player_body", false, CVarOptions.Archive, "Draw the player's body in first person, so it casts shadows and can appear in reflections."),
        "0", "0", "0", "0");

    /// <summary>Times each stage of the frame on the GPU and shows the result as text on the screen.
    /// The numbers are the cost of running them, which is what chasing a frame budget needs and what profiling from the outside could only have guessed at.</summary>
    public static readonly BoolCVar PerformanceLog = CVar.Bool("r_perflog", false, CVarOptions.None,
        "Time each stage of the frame on the GPU and show the result. Costs a little of what it measures.");

    /// <summary>With <c>r_perflog</c> on, also lists this many of the most expensive individual GPU passes below the per-stage breakdown, by name.
    /// The per-stage lines split the frame in half twice over: both halves were drawing, and the deferred path's own lighting alone costs more than everything else together.
    /// Adds nothing when zero, and nothing at all while <c>r_perflog</c> is off.</summary>
    public static readonly NumericCVar<int> PerformanceLogPasses = CVar.Int("r_perflog_passes", 0, 0, 32, CVarOptions.None,
        "With r_perflog, list this many of the most expensive individual GPU passes, by name.");

    /// <summary>Shows one render buffer instead of the lit scene, for measuring a pass against its own input rather than against the whole frame
    /// with nine others in front of it (a per-pass toggle would be nine reads on every claim). <c>none</c> 
    /// restores the picture; <c>albedo</c> stops at the G-buffer colour (materials and light maps, no lighting); <c>normal</c> is the engine's shading normal
    /// (geometry plus, once the pipeline alpha-tests, the alpha-test detail, which is what makes foliage read as foliage); <c>depth</c> is the colour camera's depth;
    /// <c>material</c> is the per-pixel flags (also a manual check on <c>materials.json</c>: white specular, blue reflective, red translucent); <c>motion</c> is the temporal resolve's per-pixel screen-space motion (closing contact, and whether near doors are moving).
    /// Any colour mode stops at the opaque pass, so translucency, which is excluded from every G-buffer read, is unchanged.</summary>
    public static readonly EnumCVar<DebugView> Debug = CVar.Choice(
        "r_debug_view", DebugView.None, CVarOptions.None,
        "Show a render buffer instead of the scene: none, albedo, normal, depth, material, motion, bakedlight, wetness, roughness, metallic, materialao.");
}
