/*
 * A disposable render pipeline exposing its pipeline layout, shaped like the compute pipeline
 * interface.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiRenderPipeline : IRhiResource
{
    IRhiPipelineLayout Layout { get; }
}
