/*
 * Declares what the Streamline session needs from the graphics backend. The session reads Adapter
 * once to probe feature support, and passes the frame generation load call as the callback to
 * RebuildSwapchain.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Streamline;

/// <summary>The graphics backend's side of the Streamline bridge.</summary>
internal interface IStreamlineGraphicsAdapter
{
    SlAdapterInfo Adapter { get; }

    nint CommandList(IRhiCommandEncoder encoder);

    SlResource PrepareTag(IRhiTexture texture, IRhiCommandEncoder encoder);

    void ExternalBarrier(IRhiCommandEncoder encoder, string label);

    void RebuildSwapchain(Action between);

    void AddFrameWait(nint fence, ulong value);

    void WaitIdle();
}
