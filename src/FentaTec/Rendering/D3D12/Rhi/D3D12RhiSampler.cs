using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A sampler's state. Direct3D 12 samplers live in descriptor tables, so the state is written into
/// the sampler heap by the bind groups that use it (see <see cref="D3D12RhiDevice.SamplerTableFor"/>).
/// </summary>
internal sealed class D3D12RhiSampler(RhiSamplerDescriptor descriptor) : IRhiSampler
{
    public RhiSamplerDescriptor Descriptor { get; } = descriptor;

    public string Label => Descriptor.Label;

    /// <summary>
    /// The sampler holds no native object of its own.
    /// </summary>
    public void Dispose()
    {
    }
}
