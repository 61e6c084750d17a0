/*
 * A marker that can only be polled for completion; it offers no wait and no disposal.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiWorkMarker
{
    bool IsComplete { get; }
}
