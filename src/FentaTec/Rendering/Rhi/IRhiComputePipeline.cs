/*
 * A disposable compute pipeline that exposes its pipeline layout.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiComputePipeline : IRhiResource
{
    IRhiPipelineLayout Layout { get; }
}
