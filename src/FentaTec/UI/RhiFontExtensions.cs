/*
 * Builds a UI font from atlas data, uploading its images through a device-backed factory.
 */
using FentaTec.Rendering;
using FentaTec.UI.Text;

namespace FentaTec.UI;

public static class RhiFontExtensions
{
	public static UiFont Upload(IGraphicsDevice device, FontAtlasData atlas)
	{
		return UiFont.Create(new FentaTec.UI.Rhi.RhiImageFactory(device), atlas);
	}
}
