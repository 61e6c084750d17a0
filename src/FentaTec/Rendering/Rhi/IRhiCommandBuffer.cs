namespace FentaTec.Rendering.Rhi;

/// <summary>
/// Recorded commands, yielded by <see cref="IRhiCommandEncoder.Finish"/> and handed to
/// <see cref="IRhiDevice.Submit"/>.
/// </summary>
public interface IRhiCommandBuffer : IRhiResource
{
}
