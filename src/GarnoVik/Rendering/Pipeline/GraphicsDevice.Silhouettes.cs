using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The graphics device's silhouettes and diagnostics: queued outline draws, and the readouts that
/// say what each gate on the traced world decided, logged only when they change.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Queues one silhouette draw for the frame's silhouette pass.
    /// </summary>
    /// <remarks>
    /// The ranges are copied and the modelview is multiplied into the temporal projection now, so the
    /// queued draw does not depend on the caller's span. Nothing is queued while capturing cards.
    /// </remarks>
    public void DrawSilhouette(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView,
        SilhouetteGroup group)
    {
        // Resolve runs before the early return, so a bad handle is reported even with no ranges.
        ThrowIfDisposed();
        var rhi = Resolve(mesh);
        // Cards are being captured, so outlines are not queued for that pass.
        if (ranges.IsEmpty || CapturingCards) return;
        foreach (MeshDrawRange range in ranges)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(range.IndexOffset);
            ArgumentOutOfRangeException.ThrowIfNegative(range.IndexCount);
            // Each range must lie inside the mesh's index capacity; one bad range rejects the
            // whole call before anything is queued.
            if (range.IndexOffset + range.IndexCount > rhi.IndexCapacity)
                throw new ArgumentException(
                    $"Indices {range.IndexOffset}..{range.IndexOffset + range.IndexCount} lie outside the mesh.",
                    nameof(ranges));
        }

        // The temporal projection in force now is baked in, so later changes to it leave the
        // queued draw unaffected.
        Matrix4f projection = _temporalProjection;
        // Pose slots are marked for this frame so the current and previous vertex buffers the draw
        // keeps stay bound.
        rhi.MarkPoseSlotsBound(_frameCounter);
        _silhouetteDraws.Add(new SilhouetteDraw(rhi.VertexBuffer, rhi.PreviousVertexBuffer, rhi.IndexBuffer,
            ranges.ToArray(), projection * modelView, _poseBlend, group));
    }

    /// <summary>
    /// Records the frame's queued silhouettes into <paramref name="target"/>, then clears the queue.
    /// </summary>
    private void RecordSilhouette(IRhiTextureView target)
    {
        if (_silhouetteDraws.Count == 0) return;
        _silhouette ??= new SilhouettePass(_device, _retired);
        // The drawn area is clamped to the smaller of the target and the display mode.
        _silhouette.Record(Encoder(), target,
            Math.Min(target.Texture.Width, CurrentMode.Width), Math.Min(target.Texture.Height, CurrentMode.Height),
            _silhouetteDraws, _profiler.Time(RenderStage.Effects, "silhouette"));
        _silhouetteDraws.Clear();
    }

    /// <summary>Disposes the silhouette pass and everything it owns.</summary>
    private void DisposeSilhouette()
    {
        _silhouette?.Dispose();
        _silhouette = null;
    }

    /// <summary>
    /// Reports a subject's state when it <i>changes</i> -- the first time it is reported, and on each
    /// change after.
    /// </summary>
    /// <remarks>A per-frame log of an unchanged gate is noise, so unchanged states are not logged again.
    /// </remarks>
    private void ReportOnChange(string subject, string state)
    {
        IGarnoVikLogger? logger = _logger;
        // Nothing is logged or remembered without a logger; an equal state for the same subject is
        // skipped.
        if (logger is null || _reported.TryGetValue(subject, out string? previous)
            && string.Equals(previous, state, StringComparison.Ordinal)) return;
        _reported[subject] = state;
        logger.Information("Renderer", $"{subject}: {state}.");
    }

    /// <summary>
    /// Reports whether traced reflections ran, and -- when they did not -- the single gate that decides why.
    /// </summary>
    private void ReportReflectionTrace(bool complete)
    {
        const string subject = "Traced reflections";
        string state;
        // The checks run in order and the first one that fails names the state, so only one reason
        // is ever given.
        if (TracedWorld is null)
            state = "off: this adapter cannot trace";
        else if (!RayTracingCVars.HardwareRayTracing.Value) state = "off: r_rt is 0";
        else if (!RayTracingCVars.TracedReflections.Value) state = "off: r_rt_reflections is 0";
        else if (!_surfaceCacheBinding.IsPresent) state = "off: no lit surface cache (SetSurfaceCache handed over nothing)";
        else if (TracedWorld is not { IsWorldReady: true } traced || traced.WorldScene is null)
            state = "off: the world's acceleration structure is not built yet";
        else if (!complete) state = "off: the surface cache named a resource this device no longer holds";
        else state = "on";
        ReportOnChange(subject, state);
    }

    /// <summary>Reports the traced world's own statistics line.</summary>
    private void ReportTracedWorld()
    {
        if (TracedWorld is { } traced) ReportOnChange("Traced world", traced.Statistics.ToString());
    }

    /// <summary>
    /// Reports whether any pane draw reached the forward pass this frame, and -- when one did -- what
    /// ran inside it.
    /// </summary>
    private void ReportGlazing() => ReportOnChange("Glazing",
        _glassPanes == 0 ? "no pane reached the forward pass (nothing in view is marked glass in materials.json)"
            : $"{_glassPanes} pane draw(s), {_glazingReflection}");
}
