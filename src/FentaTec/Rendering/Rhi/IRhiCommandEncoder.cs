namespace FentaTec.Rendering.Rhi;

/// <summary>
/// One command stream.
/// </summary>
public interface IRhiCommandEncoder : IDisposable
{
    /// <summary>
    /// Label given when the encoder was created; Finish takes its own label for the resulting
    /// command buffer.
    /// </summary>
    string Label { get; }

    IRhiRenderPassEncoder BeginRenderPass(RhiRenderPassDescriptor descriptor);
    IRhiComputePassEncoder BeginComputePass(in RhiComputePassDescriptor descriptor = default);

    void CopyBufferToBuffer(IRhiBuffer source, ulong sourceOffset,
        IRhiBuffer destination, ulong destinationOffset, ulong sizeInBytes);
    void CopyBufferToTexture(in RhiBufferTextureCopy source,
        in RhiTextureRegion destination, in RhiExtent3D size);
    void CopyTextureToBuffer(in RhiTextureRegion source,
        in RhiBufferTextureCopy destination, in RhiExtent3D size);
    void CopyTextureToTexture(in RhiTextureRegion source,
        in RhiTextureRegion destination, in RhiExtent3D size);
    /// <summary>
    /// A size of zero is the default, so callers omitting it rely on the backend's meaning for
    /// zero.
    /// </summary>
    void ClearBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0);

    /// <summary>
    /// Records resolution of <paramref name="queryCount"/> queries starting at
    /// <paramref name="firstQuery"/> into <paramref name="destination"/>, 64 bits apiece in
    /// query order.
    /// </summary>
    void ResolveQuerySet(IRhiQuerySet querySet, int firstQuery, int queryCount,
        IRhiBuffer destination, ulong destinationOffset);

    /// <summary>
    /// Ends recording and yields the buffer to pass to IRhiDevice.Submit; an empty label leaves the
    /// buffer unnamed.
    /// </summary>
    IRhiCommandBuffer Finish(string label = "");

    /// <summary>Records acceleration-structure builds inline: a bottom level per entry (in span order),
    /// then an optional top level. Available when <see cref="RhiFeatures.AccelerationStructures"/> is
    /// advertised.</summary>
    void BuildAccelerationStructures(ReadOnlySpan<RhiBottomLevelBuild> bottomLevel, RhiTopLevelBuild? topLevel,
        RhiTimestampWrites? timestamps = null)
    {
        // Default for devices without acceleration-structure support; backends that advertise the
        // feature must override this, otherwise callers get this exception at record time.
        throw new NotSupportedException("This device builds no acceleration structures.");
    }
}
