using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// IGI-specific capabilities needed to construct impact-mark effects. Renderer and POG
/// policy stay in <see cref="EffectsPresentationRequest"/>.
/// </summary>
public readonly record struct ImpactEffectPresentationRequest(
    IGraphicsDevice Device,
    ResourceRegistry Resources,
    VirtualFileSystem FileSystem)
{
}
