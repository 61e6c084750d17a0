/*
 * Commands common to pass encoders: bind groups set by index, raw bytes pushed at an offset,
 * nested labelled debug groups, and ending the pass; the encoder is disposable.
 */
using System;
namespace FentaTec.Rendering.Rhi;

public interface IRhiPassEncoder : IDisposable
{
    /// <summary>
    /// dynamicOffsets is an empty span when omitted.
    /// </summary>
    void SetBindGroup(
        int index,
        IRhiBindGroup group,
        ReadOnlySpan<uint> dynamicOffsets = default);

    void SetPushData(
        ReadOnlySpan<byte> data,
        int offset = 0);

    void PushDebugGroup(string label);

    void PopDebugGroup();

    void EndPass();
}
