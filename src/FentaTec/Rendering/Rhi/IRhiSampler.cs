namespace FentaTec.Rendering.Rhi;

/// <summary>
/// A sampler: the filtering, addressing and comparison state a shader samples a texture with.
/// </summary>
public interface IRhiSampler : IRhiResource
{
}
