/*
 * A disposable view that links back to its texture and reports the format it exposes.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiTextureView : IRhiResource
{
    IRhiTexture Texture { get; }

    RhiTextureFormat Format { get; }
}
