using System;

namespace FentaTec.Rendering;

/// <summary>
/// The post-processing configuration for a single frame: the tone-mapping operator, exposure,
/// and bloom parameters. These are plain values read at the start of <see cref="Renderer.EndFrame"/>;
/// changing them between frames re-tunes the post stack with no rebuild (the same idiom as
/// the lighting rig's direction/colour, which also re-read per draw). Kept separate from
/// <see cref="RenderSettings"/> (which names what is rendered, not how it is finished) and from
/// <see cref="LightingEnvironment"/> (the illumination model). The toggles live on
/// <see cref="RenderSettings"/> instead; bloom here is enabled by its own intensity being above zero.
/// </summary>
/// <param name="ToneMap">Which curve maps linear HDR light to display [0, 1]; defaults to <see cref="ToneMapOperator.Neutral"/>.</param>
/// <param name="Exposure">Scene-linear scale applied before tone mapping (1 = unchanged); EV is <c>2^ev</c>.</param>
/// <param name="BloomIntensity">Strength of the glow added around bright areas; 0 disables bloom.</param>
/// <param name="BloomThreshold">Scene-linear brightness above which light blooms (keeps mid-tones matte).</param>
/// <param name="WhitePoint">Scene-linear luminance that maps to pure display white. This aims the
/// photographic curve: left high (the ~1.0 default) the whole sim range rolls a sky gradient to solid
/// white, lower it (~0.3–0.5) so day and night keep distinct luminance. Unused by the Neutral curve.</param>
/// <param name="SceneIsDisplayEncoded">
/// Whether the scene-encoding pass wrote <b>display-encoded</b> intensities to the HDR target
/// (<see cref="FentaTec.Shaders.Object.PbrMetallicRoughnessFragment.SceneIsDisplayEncoded"/>), so the
/// photographic curve must invert back to linear before tone mapping. Must be matched to that uniform.
/// </param>
/// <param name="Contrast">Pivoted contrast grade about mid-grey 0.5 on display-referred output; 1 unchanged.</param>
/// <param name="Saturation">Colour-intensity grade about display-referred luma; 1 unchanged, 0 greyscale.</param>
/// <param name="Vignette">Feathered corner falloff on NDC distance from the screen centre; 0 off.</param>
/// <param name="Grain">Deterministic-by-frame luminance noise amplitude; 0 off. Frame-seeded, so a still screen doesn't crawl.</param>
/// <param name="ChromaticAberration">Channel offset multiplier: R shifted outward, B inward, G untouched — a lens fringe. 0 off.</param>
/// <param name="ExposureRate">Eyeball speed (per second) the auto exposure eases toward the measured
/// log-mean scene brightness, in stops per second (higher = faster). 0 freezes. Rate-free (like the
/// particle scatter), so it is set once and never needs re-tuning across hosts.</param>
/// <param name="MotionBlur">Screen-space blur strength (0 off, ~0.5–2) — the accumulation buffer
/// re-composited over the frame, weighted by per-pixel velocity and depth (so it blurs without halos).
/// Resets on a cut, a restart, or a resize, like live view: picture state, not deterministic output.</param>
/// <param name="SpatialAa">Morphological edge-filter strength (0 off).</param>
/// <param name="SpatialAaThreshold">Edge-filter engage threshold (luma contrast above which the filter
/// acts, keeping smooth sky untouched); default 0.05.</param>
/// <param name="ColourLookup">Colour-lookup-table grade strength: the saved table re-grades the scene
/// (0 off, 1 full; a view cue, never committed).</param>
/// <param name="NightShift">Reduced-blue slider for night viewing (0 off = original colour,
/// unchanged; 1 = red-channel only). The scene's R passes and G/B drop to G/B × (1 −
/// NightShift), so the whole frame goes red. Display grading, not computed light.
/// </param>
/// <param name="GreenPhosphor">Remap the frame's brightness to a monochrome-green phosphor monitor.
/// When true the colour display grading re-tints the whole frame to green; a one-knob view cue.
/// </param>
/// <param name="AutoExposure">
/// Track the eye's auto-iris: the exposure gently eases to the scene's measured log-mean
/// brightness (a GPU reduction of last frame's lit HDR target, read back one frame later). This is
/// the §10.2.3 "indoor lighting and adaptation" behaviour — the player and aircraft interiors are not so much
/// brighter than the exterior that the instruments wash out, exactly as on the real simulator.
/// It is a <i>view</i> cue, not computed illumination: it modulates only the post exposure.
/// Until the first measurement lands the manual <see cref="Exposure"/> is used (a deterministic
/// first frame); off, the manual <see cref="Exposure"/> is used outright.
/// </param>
/// <param name="FrameDeltaSeconds">
/// The frame's real elapsed seconds, the first-order auto-exposure step the simulation frontend
/// writes each frame. It is a render-harness input, not something a scenario can set.
/// The smooth rate-based eased auto-exposure is framerate-independent in <i>real</i> time: a one-second
/// outage covers one second of eye adaptation at any host rate.
/// Clamped to 0.25 s so a stall cannot leap the eyeball far (reacclimatisation, not a stutter);
/// 0 freezes it, and the deterministic <see cref="Renderer.DrawSceneToTexture"/> path never eases.
/// </param>
public readonly record struct PostProcessSettings(
    ToneMapOperator ToneMap = ToneMapOperator.Neutral,
    float Exposure = 1.0f,
    float BloomIntensity = 0.0f,
    float BloomThreshold = 1.0f,
    float WhitePoint = 1.6f,
    bool SceneIsDisplayEncoded = true,
    // Display grading (the depth-of-field pattern: post is display grading, not computed light, so a
    // pivoted contrast is legitimate here even in curated space). All defaults are identity, and the
    // pass only runs when WantsGrading, so the stack stays identity-safe.
    float Contrast = 1.0f,
    float Saturation = 1.0f,
    float Vignette = 0.0f,
    float Grain = 0.0f,
    float ChromaticAberration = 0.0f,
    float Sharpen = 0.0f,
    // Camera effects: screen-space motion blur (a cut, a restart, or a resize resets the
    // accumulation — picture state, not deterministic output).
    float MotionBlur = 0.0f,
    // Spatial anti-aliasing edge-filter strength.
    float SpatialAa = 0.0f,
    // Default mask threshold (in EncodeLuma space, more headroom above shadows on contrasty HDR than 0.1).
    float SpatialAaThreshold = 0.05f,
    // Colour LUT grade strength (view cue; never committed).
    float ColourLookup = 0.0f,
    bool AutoExposure = false,
    bool GreenPhosphor = false,
    // Binocular display (default off; §10.2.5): pass geometry, optional occlusion, dark line,
    // divider, brightness.
    BinocularDisplaySettings Binocular = default,
    // Rate-free eyeball speed (stops/second); FrameDeltaSeconds defaults to a 60 Hz step for
    // any animated consumer not passed real time. Both are view cues, never committed.
    float ExposureRate = PostProcessSettings.SteadyExposureRate,
    float FrameDeltaSeconds = 1.0f / 60.0f,
    // Night-vision shift (default off = no-op): blend the emitted frame's colour with
    // fully-red monochrome.
    float NightShift = 0.0f)
{
    /// <summary>
    /// The steady <see cref="ExposureRate"/>: the reference eyeball speed against which
    /// <see cref="ExposureDeltaSeconds"/> scales the frame step.
    /// </summary>
    public const float SteadyExposureRate = 0.04f;

    /// <summary>
    /// The canonical identity configuration. Rendering with this value is the
    /// amber pillar — single-pass LDR, byte-matching the pre-post-processing output exactly.
    /// </summary>
    public static PostProcessSettings Identity { get; } = new(
        ToneMapOperator.None, 1.0f, 0.0f, 1.0f, 1.6f, true,
        // Neutral display grade (identity), motion blur off, spatial AA/LUT off, no auto-exposure,
        // rate at the steady default, fullscreen binocular (stereo only when asked to).
        1.0f, 1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.05f, 0.0f, false, false,
        default(BinocularDisplaySettings), 0.04f, 1.0f / 60.0f, 0.0f);

    /// <summary>Whether the scene has bloom enabled (intensity above zero).</summary>
    public bool WantsBloom => BloomIntensity > 0f;

    /// <summary>
    /// Whether this configuration is currently identity — no tone map, unit exposure, no bloom,
    /// no grading, no spatial-AA edge filter, and no camera effects. The actual gating of the extra
    /// passes happens inside <see cref="Renderer.EndFrame"/>, which skips each disabled pass directly.
    /// </summary>
    public bool IsIdentity =>
        ToneMap == ToneMapOperator.None && Exposure == 1.0f && !WantsBloom && !WantsGrading && !WantsCameraEffects
        && !WantsSpatialAa;

    /// <summary>Whether spatial anti-aliasing is enabled (strength above zero).</summary>
    public bool WantsSpatialAa => SpatialAa > 0f;

    /// <summary>Whether the camera effects (motion blur) are enabled (strength above zero).</summary>
    public bool WantsCameraEffects => MotionBlur > 0f;

    /// <summary>Whether the colour lookup is enabled (strength above zero).</summary>
    public bool WantsColourLookup => ColourLookup > 0f;

    /// <summary>
    /// Whether the display-grading pass should run at all: it owns the contrast, saturation,
    /// vignette, grain, chromatic aberration, sharpen, colour lookup, green phosphor, night shift,
    /// and the binocular display overlay, so it runs only when one of those departs from the
    /// neutral identity — keeping a default frame on the amber identity pillar even with a tone
    /// map or exposure set.
    /// </summary>
    public bool WantsGrading =>
        Contrast != 1.0f || Saturation != 1.0f || Vignette > 0f || Grain > 0f
        || ChromaticAberration > 0f || Sharpen > 0f || WantsColourLookup || GreenPhosphor || NightShift > 0f
        || Binocular.IsActive;

    /// <summary>
    /// The auto-exposure step for this frame: <see cref="FrameDeltaSeconds"/> clamped to
    /// [0, 0.25] s, scaled by <see cref="ExposureRate"/> relative to <see cref="SteadyExposureRate"/>.
    /// </summary>
    public float ExposureDeltaSeconds
        => Math.Clamp(FrameDeltaSeconds, 0f, 0.25f) * Math.Max(ExposureRate, 0f) / SteadyExposureRate;
}
