/*
 * Front end to features named by RhiStreamlineFeature (super resolution, ray reconstruction, frame
 * generation and latency control), each of which can be checked through Support. Frames are opened
 * with BeginFrame, while FrameIndex and FrameOpen report the current frame; latency markers, sleep
 * and latency options sit alongside. Per-viewport calls take an integer viewport id: constants,
 * resource tags and feature options are supplied per viewport. Evaluate records a feature into a
 * command encoder and returns a bool together with optional failure text. FreeResources releases a
 * feature's resources for one viewport.
 */
using System;
using System.Numerics;

namespace FentaTec.Rendering.Rhi;

public interface IRhiStreamline
{
    string Description { get; }

    RhiStreamlineSupport Support(
        RhiStreamlineFeature feature);

    ulong FrameIndex { get; }

    bool FrameOpen { get; }

    bool BeginFrame();

    void Sleep();

    void Mark(RhiLatencyMarker marker);

    void SetLatencyOptions(
        RhiLowLatencyMode mode,
        int frameLimitMicroseconds);

    RhiLatencyState LatencyState();

    void SetConstants(
        int viewport,
        in RhiStreamlineConstants constants);

    void Tag(
        int viewport,
        ReadOnlySpan<RhiStreamlineTag> tags,
        IRhiCommandEncoder encoder);

    bool TryGetRenderSize(
        RhiStreamlineFeature feature,
        RhiDlssMode mode,
        int outputWidth,
        int outputHeight,
        out RhiDlssRenderSize size);

    void SetSuperResolutionOptions(
        int viewport,
        RhiDlssMode mode,
        int outputWidth,
        int outputHeight);

    void SetRayReconstructionOptions(
        int viewport,
        RhiDlssMode mode,
        int outputWidth,
        int outputHeight,
        in Matrix4x4 worldToCameraView,
        in Matrix4x4 cameraViewToWorld);

    bool FrameGenerationLoaded { get; }

    bool SetFrameGenerationLoaded(bool loaded);

    void SetFrameGenerationOptions(
        int viewport,
        in RhiFrameGenerationOptions options);

    RhiFrameGenerationState FrameGenerationState(int viewport);

    bool Evaluate(
        RhiStreamlineFeature feature,
        int viewport,
        IRhiCommandEncoder encoder,
        out string? failure);

    void FreeResources(
        RhiStreamlineFeature feature,
        int viewport);
}
