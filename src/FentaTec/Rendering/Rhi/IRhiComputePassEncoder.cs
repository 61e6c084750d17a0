/*
 * Records compute work in a pass: a pipeline is set, then work is dispatched directly or from
 * arguments read out of a buffer at an offset.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiComputePassEncoder : IRhiPassEncoder
{
    void SetPipeline(IRhiComputePipeline pipeline);

    /// <summary>
    /// y and z default to 1, so Dispatch(64) means a 64×1×1 dispatch.
    /// </summary>
    void Dispatch(
        int x,
        int y = 1,
        int z = 1);

    void DispatchIndirect(
        IRhiBuffer arguments,
        ulong offset);
}
