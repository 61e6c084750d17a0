using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Hands frame generation this frame's inputs: the scene's depth and motion, the colour
    /// without the interface and the interface layer. Generation runs only in play, with the
    /// plugin loaded, a scene captured and the layered resolve live; otherwise it is switched off
    /// for the frame.
    /// </summary>
    private void TagFrameGeneration()
    {
        _frameGenerationEnabled = false;
        if (_device.Streamline is not { FrameGenerationLoaded: true } streamline)
        {
            return;
        }

        if (_frameGenerationRequested == FrameGenerationMode.Off || !_frameGenerationGameplay
            || _scene is not { } scene || HudlessColour is not { } hudless || InterfaceLayer is not { } ui)
        {
            streamline.SetFrameGenerationOptions(ReconstructionViewport,
                new RhiFrameGenerationOptions(false, 0, false, 0, 0));
            return;
        }

        if (!streamline.FrameOpen)
        {
            streamline.BeginFrame();
        }

        EnsureFrameConstants(streamline);
        // Mode N presents N+1 frames for each rendered one, within what the GPU generates.
        int frames = Math.Clamp((int)_frameGenerationRequested, 1, _frameGenerationMax);
        streamline.SetFrameGenerationOptions(ReconstructionViewport,
            new RhiFrameGenerationOptions(true, frames, true, scene.Width, scene.Height));
        Span<RhiStreamlineTag> tags =
        [
            new(RhiStreamlineBuffer.Depth, scene[SceneTargetId.Depth], RhiStreamlineLifecycle.UntilPresent),
            new(RhiStreamlineBuffer.MotionVectors, scene[SceneTargetId.Velocity], RhiStreamlineLifecycle.UntilPresent),
            new(RhiStreamlineBuffer.HudLessColor, hudless, RhiStreamlineLifecycle.UntilPresent),
            new(RhiStreamlineBuffer.UiColorAndAlpha, ui, RhiStreamlineLifecycle.UntilPresent),
        ];
        streamline.Tag(ReconstructionViewport, tags, Encoder());
        _frameGenerationEnabled = true;
    }
}
