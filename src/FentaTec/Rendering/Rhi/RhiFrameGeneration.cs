namespace FentaTec.Rendering.Rhi;

/// <summary>
/// User-selectable knobs for frame generation.
/// </summary>
/// <param name="Enabled">Turn frame generation on or off.</param>
/// <param name="FramesToGenerate">
/// How many generated frames are inserted between real frames.
/// </param>
/// <param name="UserInterfaceRecomposition">
/// Also recompose the user interface.
/// </param>
/// <param name="RenderWidth">Internal render width.</param>
/// <param name="RenderHeight">Internal render height.</param>
/// <param name="BlockNoClientQueues">
/// Whether presenting waits while no client is queueing frames.
/// </param>
public readonly record struct RhiFrameGenerationOptions(
    bool Enabled,
    int FramesToGenerate,
    bool UserInterfaceRecomposition,
    int RenderWidth,
    int RenderHeight,
    bool BlockNoClientQueues = false);

/// <summary>
/// What the backend reports back.
/// </summary>
/// <param name="Ok">False when the requested state could not be applied.</param>
/// <param name="Status">Human readable outcome.</param>
/// <param name="MinWidthOrHeight">
/// The smallest width or height at which a frame can be generated.
/// </param>
/// <param name="FramesToGenerateMax">Largest frame count the backend supports.</param>
/// <param name="FramesActuallyPresented">
/// Frames presented, real plus generated.
/// </param>
/// <param name="VsyncSupported">Whether the backend supports vsync for generated frames.</param>
public readonly record struct RhiFrameGenerationState(
    bool Ok,
    string Status,
    int MinWidthOrHeight,
    int FramesToGenerateMax,
    int FramesActuallyPresented,
    bool VsyncSupported);
