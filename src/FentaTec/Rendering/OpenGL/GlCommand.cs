/*
 * Defines the opcode set and a fixed-shape record for recorded commands: each GlCommand pairs one
 * op with two object slots, five long slots and six float slots, and the struct itself does not
 * tie any slot to a particular op.
 */
namespace FentaTec.Rendering.OpenGL;

// Commands are recorded as data rather than closures.
internal enum GlOp : byte
{
    BeginRenderPass,
    EndRenderPass,
    BeginComputePass,
    EndComputePass,
    SetRenderPipeline,
    SetComputePipeline,
    SetBindGroup,
    SetVertexBuffer,
    SetIndexBuffer,
    SetViewport,
    SetScissor,
    SetBlendConstant,
    Draw,
    DrawIndexed,
    DrawIndirect,
    DrawIndexedIndirect,
    Dispatch,
    DispatchIndirect,
    BeginOcclusion,
    EndOcclusion,
    CopyBufferToBuffer,
    CopyBufferToTexture,
    CopyTextureToBuffer,
    CopyTextureToTexture,
    ClearBuffer,
    ResolveQuerySet,
    PushDebugGroup,
    PopDebugGroup,
}

internal struct GlCommand
{
    public GlOp Op;
    public object? A;
    public object? B;
    public long I0, I1, I2, I3, I4;
    public float F0, F1, F2, F3, F4, F5;
}
