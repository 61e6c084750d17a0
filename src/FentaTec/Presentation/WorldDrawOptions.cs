namespace FentaTec.Presentation;

/// <summary>Selects which world-model instances are drawn this frame.</summary>
/// <param name="GlassOnly">Draw only the glass-marked PANELS — no bodies, no rotors, none else —
/// after the opaque world. The renderer submits its blended pipeline and never writes the depth
/// buffer: transparent chrome must not occlude what is drawn behind it. A caller that
/// cannot speak the pass logs its skip once, exactly as for <see cref="TerrainFrame.CastsIntoCascades"/>.</param>
/// <remarks><b>The two draw shapes are different passes, not two forms of one.</b>
/// <see cref="IBatchedDrawList.Draw"/> is the SINGLE OPAQUE colour pass as a submission stream — one
/// stream shared by every opaque draw, this one included — and a caller that retains its stream
/// across frames re-issues it on each intervening terrain frame, so its GPU resources stay retained
/// while it is replay-only. <see cref="IBatchedDrawList.Draw(Camera3D,Matrix4f,bool)"/> is the
/// ORDINARY colour draw with exactly that argument list; the renderer submits the two through ONE
/// private pipeline-state preparation, which is how they cannot drift into different state again,
/// and a batching-versus-direct difference survives only where
/// <see cref="IBatchedDrawList"/> documents it.</remarks>
public readonly record struct WorldDrawOptions(
    float MinimumRadius = 0f,
    bool OcclusionCulling = false,
    bool RotorsOnly = false,
    bool GlassOnly = false,
    // The colour pass the live cockpit uses since LOD-leg 1: the orthographic shadow
    // cascades are a different projection and the level is plainly visible in them,
    // so the shadow culls are judged from the event just as the live colour pass is.
    bool FromEye = false,
    // The N-body body pass spliced between the opaque pass and the glass (so the
    // interleaver keeps N-body bodies before glass, but not before colour/alpha).
    bool BlendedOnly = false,
    // The model dithering fade contract: which instances may cast THIS pass.
    // A fading object keeps its shadow through the fade, so the ordinary and
    // shadow submissions select from opposite halves and no frame draws the
    // same instance twice; the imposter replacement casts nothing (docs/fentatec/
    // model-dithering.md).
    WorldCasterMobility Mobility = WorldCasterMobility.All);
