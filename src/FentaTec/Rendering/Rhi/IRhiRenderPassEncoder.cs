namespace FentaTec.Rendering.Rhi;

public interface IRhiRenderPassEncoder : IRhiPassEncoder, IDisposable
{
    void SetPipeline(IRhiRenderPipeline pipeline);
    void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0);
    void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0);
    /// <summary>Sets the current viewport.</summary>
    void SetViewport(float x, float y, float width, float height, float minDepth = 0.0f, float maxDepth = 1.0f);
    /// <summary>Sets the current scissor.</summary>
    void SetScissor(int x, int y, int width, int height);
    /// <summary>Sets the blend constant (the color <see cref="RhiBlendFactor.Constant"/> and
    /// <see cref="RhiBlendFactor.OneMinusConstant"/> reference).</summary>
    void SetBlendConstant(in RhiClearColor color);
    /// <summary>
    /// Counts and offsets are ints; instanceCount defaults to 1, so omitting it draws a single
    /// instance rather than none.
    /// </summary>
    void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0);
    void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0,
        int firstInstance = 0);
    /// <summary>
    /// Single-draw GPU-consumed indirect draw (one draw, no count buffer).
    /// <paramref name="arguments"/> must carry
    /// <see cref="RhiBufferUsage.Indirect"/> and hold one <see cref="RhiDrawIndirectArgs"/> at
    /// <paramref name="offset"/>.
    /// </summary>
    void DrawIndirect(IRhiBuffer arguments, ulong offset);
    /// <summary>
    /// Same contract as DrawIndirect, but the record at offset is an indexed one and the index
    /// buffer set by SetIndexBuffer is used.
    /// </summary>
    void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset);

    /// <summary>
    /// Multi-draw GPU-consumed indirect draw sequence
    /// — back-to-back <see cref="RhiDrawIndexedIndirectArgs"/> records starting at <paramref name="offset"/>,
    /// 20-byte stride, no count buffer. Single-draw behavior matches
    /// <see cref="DrawIndexedIndirect(IRhiBuffer, ulong)"/>.
    /// </summary>
    void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset, int drawCount)
    {
        // Fallback issues one single-draw call per record; zero or a negative count records
        // nothing. Backends with native multi-draw can override this loop.
        for (int i = 0; i < drawCount; i++)
        {
            // 20 bytes is five 32-bit fields per indexed record, so draw 3 at offset 256 reads
            // from 256 + 60 = 316. The multiplication is in ulong, so a large i cannot wrap in
            // int.
            DrawIndexedIndirect(arguments, offset + (ulong)i * 20UL);
        }
    }

    /// <summary>
    /// Occlusion query for the draws between the call and <see cref="EndOcclusionQuery"/>; read the
    /// count back with <see cref="IRhiCommandEncoder.ResolveQuerySet"/>.
    /// </summary>
    void BeginOcclusionQuery(int queryIndex);
    /// <summary>
    /// Closes the query opened by the last BeginOcclusionQuery; pairs must not overlap within a
    /// pass.
    /// </summary>
    void EndOcclusionQuery();
}
