namespace FentaTec.Rendering.Rhi;

/// <summary>
/// The slot types and stage visibility a bind group is built against; created from a
/// <see cref="RhiBindGroupLayoutDescriptor"/>.
/// </summary>
public interface IRhiBindGroupLayout : IRhiResource
{
}
