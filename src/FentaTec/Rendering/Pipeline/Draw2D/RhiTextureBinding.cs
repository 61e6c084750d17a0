using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>The backend objects behind one resolved texture.</summary>
/// <param name="Id">The texture's API-neutral identity, for the bind-group cache.</param>
/// <param name="View">How the texture is sampled.</param>
/// <param name="Sampler">How the texture is filtered and wrapped.</param>
public readonly record struct RhiTextureBinding(uint Id, IRhiTextureView View, IRhiSampler Sampler);
