namespace FentaTec.Rendering.Rhi;

/// <summary>
/// One compiled shader module (a module and variant of the shader catalog) that pipeline stages
/// name an entry point in.
/// </summary>
public interface IRhiShaderModule : IRhiResource
{
}
